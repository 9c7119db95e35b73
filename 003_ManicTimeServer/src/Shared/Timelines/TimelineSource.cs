namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>The outside source a timeline's data comes from ("CyveTor/GitHub").</summary>
public record TimelineSource(string Name);
