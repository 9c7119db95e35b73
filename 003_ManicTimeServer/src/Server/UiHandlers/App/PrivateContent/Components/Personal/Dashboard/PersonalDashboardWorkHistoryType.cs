/*
 * Classifies one day summary into a status for the work-history view. Checks run in a fixed order
 * and the first match wins: future days, leave, days before first activity, weekends or work-free
 * days, then days that should be worked, with NoStatus as the fallback.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared.Leave;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;
using System;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard
{
    public enum PersonalDashboardWorkHistoryType
    {
        NoStatus,
        Leave,
        NotInsideFirstActiveTime,
        ExpectedWorktimeAchieved,
        ExpectedWorktimeNotAchieved,
        Unknown
    }

    public static class PersonalDashboardWorkHistoryTypeFactory
    {
        public static PersonalDashboardWorkHistoryType Create(DayWorkSummary ds, DateOnly today)
        {
            // Only dates after today are skipped. Today itself is classified like past days.
            if (ds.Date > today)
            {
                return PersonalDashboardWorkHistoryType.NoStatus;
            }

            // Leave outranks every later check, so a leave day on a weekend or with work time
            // still reports Leave.
            if (ds.LeaveType != null)
            {
                return PersonalDashboardWorkHistoryType.Leave;
            }

            if (!ds.IsAfterFirstActivityTime)
            {
                return PersonalDashboardWorkHistoryType.NotInsideFirstActiveTime;
            }

            // Any positive work on a day without expected time counts as achieved, while zero or
            // negative work gives NoStatus.
            if (ds.IsWeekend || ds.IsWorkFreeDay)
            {
                // no expected work time
                if (ds.WorkTime <= TimeSpanSeconds.Zero)
                {
                    return PersonalDashboardWorkHistoryType.NoStatus;
                }
                else
                {
                    return PersonalDashboardWorkHistoryType.ExpectedWorktimeAchieved;
                }
            }

            if (ds.ShouldBeAtWork)
            {
                // Zero work on a day that should be worked gives Unknown rather than a shortfall.
                // Otherwise the sign of Overtime decides: minus one hour gives not achieved, while
                // exactly zero gives achieved.
                if (ds.WorkTime == TimeSpanSeconds.Zero)
                {
                    return PersonalDashboardWorkHistoryType.Unknown;
                }

                // positive Overtime
                if (ds.Overtime >= TimeSpanSeconds.Zero)
                {
                    return PersonalDashboardWorkHistoryType.ExpectedWorktimeAchieved;
                }

                // negative Overtime
                if (ds.Overtime < TimeSpanSeconds.Zero)
                {
                    return PersonalDashboardWorkHistoryType.ExpectedWorktimeNotAchieved;
                }
            }

            return PersonalDashboardWorkHistoryType.NoStatus;
        }
    }
}
