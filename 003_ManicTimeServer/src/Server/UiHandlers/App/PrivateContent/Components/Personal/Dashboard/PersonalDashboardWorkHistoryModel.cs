/*
 * Builds the work-history section of the personal dashboard over three calendar months. Create
 * takes the window from GetDataDateInterval, indexes the day summaries by date, and maps each day
 * of the window, in order, to a day model that carries the first active date and today.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;
using System;
using System.Linq;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard
{
    public record PersonalDashboardWorkHistoryModel
    {
        public PersonalDashboardWorkHistoryModel(DateOnly From, DateOnly To, PersonalDashboardWorkHistoryDayModel[] Days)
        {
            this.From = From;
            this.To = To;
            this.Days = Days;
        }

        public DateOnly From { get; init; }

        public DateOnly To { get; init; }

        public PersonalDashboardWorkHistoryDayModel[] Days { get; init; }

        public static Interval<DateOnly> GetDataDateInterval(DateOnly date)
        {
            return Interval.Create(date.MonthEnd().AddMonths(-2).MonthStart(), date.MonthEnd());
        }

        public static PersonalDashboardWorkHistoryModel Create(DateOnly date, DateOnly? firstActiveDate, DayWorkSummary[] daySummaries, DateOnly today)
        {
            var interval = GetDataDateInterval(date);
            // Duplicate dates make ToDictionary throw, and any window day without a summary throws
            // on lookup. Summaries outside the window are ignored, and unlike the untagged-time
            // model, no tagged-time check is made here.
            var daySummaryByDate = daySummaries.ToDictionary(a => a.Date);

            var from = interval.Start;
            // interval.End is already a month end, so To is the last day of the date's month.
            var to = interval.End.MonthEnd();

            var days = interval.Start.Through(interval.End).Select(a => daySummaryByDate[a]).Select(a =>
                PersonalDashboardWorkHistoryDayModel.Create(a, firstActiveDate, today)).ToArray();

            return new PersonalDashboardWorkHistoryModel(from, to, days);
        }
    }
}
