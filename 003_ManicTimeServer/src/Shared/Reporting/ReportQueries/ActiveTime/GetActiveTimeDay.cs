namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;

/// <summary>A day a group was active: the time of day its members started and stopped being active, on average.</summary>
public class GetActiveTimeDay
{
    public Date Day { get; init; }

    public TimeSpan ActiveAverageStartTime { get; init; }

    public TimeSpan ActiveAverageEndTime { get; init; }
}
