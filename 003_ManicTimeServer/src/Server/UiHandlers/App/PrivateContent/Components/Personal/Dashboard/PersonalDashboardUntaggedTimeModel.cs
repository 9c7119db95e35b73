/*
 * Builds a dashboard model spanning three calendar months. Create rejects summaries that lack
 * tagged active time, takes its window from GetDataDateInterval, and turns the summary for each
 * day of that window into a day model, in date order.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard
{
    public record PersonalDashboardUntaggedTimeModel
    {
        public PersonalDashboardUntaggedTimeModel(PersonalDashboardUntaggedTimeDayModel[] Days, DateOnly From, DateOnly To)
        {
            this.Days = Days;
            this.From = From;
            this.To = To;
        }

        public PersonalDashboardUntaggedTimeDayModel[] Days { get; init; }

        public DateOnly From { get; init; }

        public DateOnly To { get; init; }

        /// <summary>
        /// The window runs from the first day of the month two months earlier to the last day of
        /// the date's month, so any day in the third month of a year covers months one through
        /// three.
        /// </summary>
        public static Interval<DateOnly> GetDataDateInterval(DateOnly date)
        {
            return Interval.Create(date.MonthEnd().AddMonths(-2).MonthStart(), date.MonthEnd());
        }

        public static PersonalDashboardUntaggedTimeModel Create(DateOnly date, DayWorkSummary[] daySummaries)
        {
            if (daySummaries.Any(a => a.TaggedActiveTime == null))
            {
                throw new InvalidOperationException("Tag summaries must be set");
            }

            var interval = GetDataDateInterval(date);

            // Duplicate dates make ToDictionary throw. A day of the window with no summary throws
            // on lookup below, and summaries outside the window are ignored.
            Dictionary<DateOnly, DayWorkSummary> daySummaryByDate = daySummaries.ToDictionary(a => a.Date);

            var days = interval.Start.Through(interval.End).Select(a => daySummaryByDate[a]).Select(PersonalDashboardUntaggedTimeDayModel.Create).ToArray();

            return new PersonalDashboardUntaggedTimeModel(days, interval.Start, interval.End);
        }
    }
}
