using System.Collections.Concurrent;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

/// <summary>One writer a timeline at a time; a writer that does not get the timeline within the timeout gets a TimeoutException.</summary>
public class TimelineLockService
{
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();
    private readonly ITimelineService _timelineService;

    public TimelineLockService(ITimelineService timelineService)
    {
        _timelineService = timelineService;
    }

    public bool IsTimelineLocked(string timelineKey) => _locks.TryGetValue(timelineKey, out var semaphore) && semaphore.CurrentCount == 0;

    public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var semaphore = _locks.GetOrAdd(timelineKey, _ => new SemaphoreSlim(1, 1));
        if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            throw new TimeoutException($"Timeline {timelineKey} is being updated.");
        return new Disposable(() => semaphore.Release());
    }

    /// <summary>Locks the timeline and reads it as it is under the lock.</summary>
    public async Task<SingleTimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var timelineLock = await LockTimelineForUpdateAsync(timelineKey, timeout, cancellationToken).ConfigureAwait(false);
        try
        {
            return new SingleTimelineLock(await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false), timelineLock);
        }
        catch
        {
            timelineLock.Dispose();
            throw;
        }
    }
}
