namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

/// <summary>A group of an outside source's activities (a project, a calendar...), its color as "rrggbb".</summary>
public record ExternalSourceGroup(string GroupId, string Name, string Color);
