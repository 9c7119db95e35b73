namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

/// <summary>How a report groups its rows; the web UI sends the number.</summary>
public enum GroupByUnit
{
    None = 0,
    Team = 1,
    User = 2,
    TeamMember = 3
}
