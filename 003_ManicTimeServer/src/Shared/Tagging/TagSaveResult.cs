using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>The tag timeline after tags were saved, and (when read) the activities of the time they were saved in.</summary>
public record TagSaveResult(Timeline UpdatedTimeline, ActivityBatch ActivitiesAfterUpdate);
