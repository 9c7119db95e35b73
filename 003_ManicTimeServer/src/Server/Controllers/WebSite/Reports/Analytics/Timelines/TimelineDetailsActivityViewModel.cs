using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>
/// An activity of a timeline in a time window: its group (of a tag timeline its tag combination), its times cut to
/// the window (milliseconds of the device's clock since 1970) and the row the view paints it on.
/// </summary>
public class TimelineDetailsActivityViewModel
{
    public TimelineDetailsActivityViewModel(ActivityReportActivity activity, DateTime startTime, DateTime endTime, bool isTagTimeline)
    {
        ActivityId = activity.ActivityId.ToString();
        GroupId = (isTagTimeline ? activity.GroupListId : activity.GroupId)?.ToString();
        DisplayName = activity.Name;
        Notes = activity.Values?.Get<string>("notes");
        IsActive = activity.IsActive;
        StartTime = JsonHelper.ToJsonDateTime(startTime);
        EndTime = JsonHelper.ToJsonDateTime(endTime);
    }

    /// <summary>A tag activity, named by its tags.</summary>
    public TimelineDetailsActivityViewModel(ActivityReportActivity activity, IEnumerable<ReportGroup> tags, DateTimeOffset startTime, DateTimeOffset endTime)
        : this(activity, startTime.DateTime, endTime.DateTime, true)
    {
        DisplayName = TagUtil.GetDisplayName(tags.Select(t => t.Key));
    }

    public TimelineDetailsActivityViewModel(ExternalSourceActivity activity, DateTime startTime, DateTime endTime, bool isTagTimeline)
    {
        ActivityId = activity.ActivityId;
        GroupId = activity.GroupId;
        DisplayName = activity.Name ?? activity.Description;
        Notes = activity.Description;
        IsActive = true;
        StartTime = JsonHelper.ToJsonDateTime(startTime);
        EndTime = JsonHelper.ToJsonDateTime(endTime);
    }

    public string ActivityId { get; }

    public string GroupId { get; }

    public string DisplayName { get; }

    public string Notes { get; }

    public bool IsActive { get; }

    public double StartTime { get; }

    public double EndTime { get; }

    public int Row { get; set; }
}
