namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;

/// <summary>A row of a team report: a team (its id), a user (its id) or a user's device ("userId;environmentId"), or all.</summary>
public record DayWorkSummaryGroup(string GroupId, string Name);
