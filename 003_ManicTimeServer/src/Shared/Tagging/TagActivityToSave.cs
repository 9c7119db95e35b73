using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>A time to tag with a tag combination and notes; with an activity id, that tag activity takes it.</summary>
public record TagActivityToSave(int? ActivityId, string DisplayKey, string? Notes, ActivityTimeInterval TimeInterval);
