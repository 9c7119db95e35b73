using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>When a timeline's first activity started and its last ended, in its device's local time.</summary>
public record TimelineActivitySummary(string TimelinePublishKey, DateTimeSeconds FirstActivityStartTime, DateTimeSeconds LastActivityEndTime);
