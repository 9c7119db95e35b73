namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

/// <summary>An activity an outside source tells of, in the local time of the user who reads it.</summary>
public record ExternalSourceActivity(string ActivityId, string GroupId, string Name, string Description, DateTimeOffset StartTime, DateTimeOffset EndTime);
