namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

/// <summary>A group's days with active time.</summary>
public class GetActiveTimeGroup
{
    public string GroupId { get; init; }

    public GetActiveTimeDay[] ActiveDays { get; init; }
}
