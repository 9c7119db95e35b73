namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

/// <summary>
/// When a group's first activity started and its last ended, in the clock time of the devices that tracked them;
/// GroupId is "0" for all together, else the team's or the user's id.
/// </summary>
public record GetLastActiveTimeGroup(string GroupId, DateTime? FirstActiveTime, DateTime? LastActiveTime);
