using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>The published timelines, as "Timeline" documents keyed by their timeline key.</summary>
public class TimelineService : ITimelineService, IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;

    public TimelineService(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => _documentDatabase.GetAsync<Timeline>(DocumentQuery.All, cancellationToken);

    public async Task DeleteTimelineAsync(string timelineKey, string reason, object environment, CancellationToken cancellationToken = default)
    {
        if (await _documentDatabase.DeleteAsync<Timeline>(DocumentQuery.All.WithIds(timelineKey), cancellationToken).ConfigureAwait(false) > 0)
            ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted ({reason}).");
    }

    public void Configure()
    {
        _documentDatabase.Configure(DocumentConfiguration.Create<Timeline>()
            .SetDocumentType("Timeline")
            .SetComputedId(t => t.TimelineKey));
    }
}
