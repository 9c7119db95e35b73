namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>When a timeline was last written.</summary>
public record TimelineUpdate(DateTime UpdatedUtcTime);
