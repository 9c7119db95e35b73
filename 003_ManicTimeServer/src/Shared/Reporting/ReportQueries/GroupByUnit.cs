namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

/// <summary>How a report groups its rows; the web UI sends the number.</summary>
public enum GroupByUnit
{
    None = 0,
    All = None,
    Team = 1,
    Group = Team,
    Teams = Team,
    User = 2,
    TeamMember = 3,
    Day = 4
}
