/*
 * Holds one day's row of start and end details: its date, whether it is a weekend or work-free
 * day, and nullable actual and expected times and durations.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;

public class StartEndDetailsItemViewModel
{
    public DateTime Date { get; set; }
    public WorkFreeDayModel WorkFreeDay { get; set; }
    /// <summary>
    /// Derived rather than stored, so it is true exactly when a work-free day model is assigned.
    /// </summary>
    public bool IsWorkFreeDay => WorkFreeDay != null;
    public bool IsWeekend { get; set; }
    public int? StartTime { get; set; }
    public int? EndTime { get; set; }
    public int? AverageActiveTime { get; set; }
    public int? Duration { get; set; }
    public int? ExpectedDuration { get; set; }
    public int? DurationDiff { get; set; }
    public int? ExpectedStartTime { get; set; }
    public int? ExpectedEndTime { get; set; }
}
