namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

/// <summary>An outside source's activities of a time range and their groups, by id.</summary>
public record ExternalSourceActivities(Dictionary<string, ExternalSourceGroup> Groups, Dictionary<string, ExternalSourceActivity> Activities);
