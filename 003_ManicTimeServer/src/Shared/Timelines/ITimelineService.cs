using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    /// <summary>The timeline, or null.</summary>
    Task<Timeline> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Makes a timeline. DBConcurrencyException: its key, or its single-instance key, is taken. InvalidOperationException:
    /// its environment belongs to another user.
    /// </summary>
    Task<Timeline> CreateTimelineAsync(CreateTimeline createTimeline, CancellationToken cancellationToken = default);

    /// <summary>Deletes a timeline and its data; the reason is logged.</summary>
    Task DeleteTimelineAsync(string timelineKey, string reason, SystemEnvironment environment, CancellationToken cancellationToken = default);

    /// <summary>Stores changes made to the timeline as read (under its lock); returns it updated, and the changes with their ids.</summary>
    Task<(Timeline Timeline, Change[] Changes)> AddChangesAsync(Timeline timeline, IReadOnlyList<Change> changes, CancellationToken cancellationToken = default);

    /// <summary>The changes after <paramref name="afterChangeId"/> (all when null); an id of another log reads the whole log.</summary>
    Task<Change[]> GetChangesAsync(Timeline timeline, RandomSequence? afterChangeId, CancellationToken cancellationToken = default);

    /// <summary>Stores the timeline's own values (name, properties, update state); DBConcurrencyException when it was written since it was read.</summary>
    Task<Timeline> UpdateTimelineAsync(Timeline timeline, CancellationToken cancellationToken = default);
}
