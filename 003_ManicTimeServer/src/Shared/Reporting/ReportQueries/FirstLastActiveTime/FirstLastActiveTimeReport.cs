/*
 * Finds when the current user's computer-usage timelines, including schemas that inherit it, first
 * started and last ended. It reads each timeline's activity bounds in turn.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.FirstLastActiveTime;

/// <summary>The first and last tracked activity of the current user's computer usage timelines.</summary>
public class FirstLastActiveTimeReport
{
    private readonly ITimelineService _timelineService;
    private readonly EntityReportDatabase _entityReportDatabase;
    private readonly IUserAccessor _userAccessor;

    public FirstLastActiveTimeReport(ITimelineService timelineService, EntityReportDatabase entityReportDatabase, IUserAccessor userAccessor)
    {
        _timelineService = timelineService;
        _entityReportDatabase = entityReportDatabase;
        _userAccessor = userAccessor;
    }

    public async Task<FirstLastActiveTime> GetAsync(CancellationToken cancellationToken)
    {
        var bounds = new List<(DateTimeOffset? FirstStart, DateTimeOffset? LastEnd)>();
        // Only timelines the current user owns are read, one awaited call after another.
        foreach (var timeline in (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                 .Where(t => t.OwnerId == _userAccessor.User.UserId && t.Schema.Type.IsOrInherits(ChangeLogSchemas.ComputerUsage.Type.Name)))
            bounds.Add(await _entityReportDatabase.GetActivityBoundsAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false));
        // The nullable Min and Max skip null bounds and give null when there are no timelines or
        // none has activities; the offset is dropped, leaving local clock time.
        return new FirstLastActiveTime(bounds.Min(b => b.FirstStart?.DateTime), bounds.Max(b => b.LastEnd?.DateTime));
    }
}
