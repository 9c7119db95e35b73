namespace Oblatix.ManicTime.Shared.Timelines;

public interface ITimelineService
{
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

    /// <summary>Deletes a timeline and its data; the reason is logged.</summary>
    Task DeleteTimelineAsync(string timelineKey, string reason, object environment, CancellationToken cancellationToken = default);
}
