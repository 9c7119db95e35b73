namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

/// <summary>How day work summaries are grouped: the group of a device timeline, and the user of a group.</summary>
public record DayWorkSummaryGrouping<TGroup>(Func<WorkTimeline, TGroup> GetGroup, Func<TGroup, int> GetUserId);
