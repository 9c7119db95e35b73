/*
 * Holds one day of the work-history view as an immutable record and builds it from a day summary.
 * Create copies the date and time totals, converts the work-free day and leave type through their
 * model factories, and works out the weekend flag from the date. It also compares the date with
 * the first active date and hands the day's status to PersonalDashboardWorkHistoryTypeFactory,
 * using today.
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

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard
{
    public record PersonalDashboardWorkHistoryDayModel
    {
        public PersonalDashboardWorkHistoryDayModel(DateOnly Date, WorkFreeDayModel WorkFreeDay, bool IsWeekend, TimeSpanSeconds WorkTime, TimeSpanSeconds ExpectedWorkTime, TimeSpanSeconds Overtime, bool IsBeforeFirstActivityDate, LeaveTypeModel LeaveType, PersonalDashboardWorkHistoryType WorkHistoryType)
        {
            this.Date = Date;
            this.WorkFreeDay = WorkFreeDay;
            this.IsWeekend = IsWeekend;
            this.WorkTime = WorkTime;
            this.ExpectedWorkTime = ExpectedWorkTime;
            this.Overtime = Overtime;
            this.IsBeforeFirstActivityDate = IsBeforeFirstActivityDate;
            this.LeaveType = LeaveType;
            this.WorkHistoryType = WorkHistoryType;
        }

        public DateOnly Date { get; init; }

        public WorkFreeDayModel WorkFreeDay { get; init; }

        public bool IsWeekend { get; init; }

        public TimeSpanSeconds WorkTime { get; init; }

        public TimeSpanSeconds ExpectedWorkTime { get; init; }

        public TimeSpanSeconds Overtime { get; init; }

        /// <summary>
        /// This is true only for days strictly before the first active date, and false when no
        /// first active date is known.
        /// </summary>
        public bool IsBeforeFirstActivityDate { get; init; }

        public LeaveTypeModel LeaveType { get; init; }

        public PersonalDashboardWorkHistoryType WorkHistoryType { get; init; }

        /// <summary>
        /// IsWeekend is computed from ds.Date, not taken from the summary. WorkHistoryType depends
        /// on today, so the same summary can yield a different status when today changes, because
        /// future days get NoStatus.
        /// </summary>
        public static PersonalDashboardWorkHistoryDayModel Create(DayWorkSummary ds, DateOnly? firstActiveDate, DateOnly today)
        {
            return new
                (
                ds.Date,
                WorkFreeDayModel.Create(ds.WorkFreeDay),
                ds.Date.IsWeekend(),
                ds.WorkTime, ds.ExpectedWorkTime, ds.Overtime,
                firstActiveDate.HasValue ? ds.Date < firstActiveDate.Value : false,
                LeaveTypeModel.Create(ds.LeaveType),
                PersonalDashboardWorkHistoryTypeFactory.Create(ds, today)
                );
        }
    }
}
