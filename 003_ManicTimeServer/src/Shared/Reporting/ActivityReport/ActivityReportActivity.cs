using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>An activity of a timeline's report, with its group or group list.</summary>
public class ActivityReportActivity
{
    private readonly string _timelineKey;
    private readonly string _timelinePublishKey;

    public int ActivityId { get; init; }

    public Timeline Timeline { get; init; }

    /// <summary>Its timeline's key: of <see cref="Timeline"/> unless given (an outside source's activity).</summary>
    public string TimelineKey { get => _timelineKey ?? Timeline?.TimelineKey; init => _timelineKey = value; }

    public string TimelinePublishKey { get => _timelinePublishKey ?? Timeline?.PublishKey; init => _timelinePublishKey = value; }

    /// <summary>Its own name, else its tag combination's or its group's.</summary>
    public string Name { get; init; }

    public int? GroupId { get; init; }

    public ReportGroup Group { get; init; }

    public int? GroupListId { get; init; }

    public ReportGroupList GroupList { get; init; }

    public DateTimeOffset StartTime { get; init; }

    public DateTimeOffset EndTime { get; init; }

    public bool IsActive { get; init; }

    /// <summary>Of a tagged activity: whether its tags hold the billable label.</summary>
    public bool? IsBillable => GroupList?.Groups.Any(g => g.IsBillable == true);

    /// <summary>All its values, as its change log left them.</summary>
    public EntityValues Values { get; init; }
}
