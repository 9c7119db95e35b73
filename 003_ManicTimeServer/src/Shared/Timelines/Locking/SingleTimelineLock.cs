namespace Oblatix.ManicTime.Shared.Timelines.Locking;

/// <summary>A held timeline lock and the timeline as read under it.</summary>
public sealed class SingleTimelineLock : IDisposable
{
    private readonly IDisposable _lock;

    public SingleTimelineLock(Timeline timeline, IDisposable timelineLock)
    {
        Timeline = timeline;
        _lock = timelineLock;
    }

    public Timeline Timeline { get; }

    public void Dispose() => _lock.Dispose();
}
