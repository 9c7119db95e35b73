namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

/// <summary>The start of a group's first active time and the end of its last, in the devices' local time.</summary>
public class GetLastActiveTimeGroup
{
    public string GroupId { get; init; }

    public DateTime? FirstActiveTime { get; init; }

    public DateTime? LastActiveTime { get; init; }
}
