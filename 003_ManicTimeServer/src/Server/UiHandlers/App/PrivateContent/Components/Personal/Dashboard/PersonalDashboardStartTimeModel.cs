/*
 * Reduces a day work summary to its date and active start time for the dashboard's start time
 * view.
 */
using System;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard
{
    public record PersonalDashboardStartTimeModel(DateOnly Date, TimeSpanSeconds StartTime)
    {
        /// <summary>
        /// A day with no active start gets zero, which is the same value as a start at midnight.
        /// </summary>
        public static PersonalDashboardStartTimeModel Create(DayWorkSummary ds) => new(ds.Date, ds.ActiveStart?.ToTimeSpanSeconds() ?? TimeSpanSeconds.Zero);
    }
}
