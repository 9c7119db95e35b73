namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public static class DayWorkSummaryGroupings
{
    /// <summary>A group per user, all their devices joined.</summary>
    public static readonly DayWorkSummaryGrouping<int> ByUser = new(t => t.OwnerId, userId => userId);

    /// <summary>A group per user's device, "userId;environmentId".</summary>
    public static readonly DayWorkSummaryGrouping<string> ByDevice = new(t => t.OwnerId + ";" + t.EnvironmentId, group => int.Parse(group.Split(';')[0]));
}
