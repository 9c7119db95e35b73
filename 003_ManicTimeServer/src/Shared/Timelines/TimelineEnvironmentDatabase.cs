using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>The environments of the timelines, as "TimelineEnvironment" documents keyed by environment id.</summary>
public class TimelineEnvironmentDatabase : IDocumentDatabase
{
    private readonly DocumentDatabase _documentDatabase;

    public TimelineEnvironmentDatabase(DocumentDatabase documentDatabase)
    {
        _documentDatabase = documentDatabase;
    }

    public Task<TimelineEnvironment[]> GetAllAsync(CancellationToken cancellationToken) => _documentDatabase.GetAsync<TimelineEnvironment>(DocumentQuery.All, cancellationToken);

    public async Task<TimelineEnvironment> GetAsync(string environmentId, CancellationToken cancellationToken = default) =>
        environmentId == null ? null : (await _documentDatabase.GetAsync<TimelineEnvironment>(DocumentQuery.All.WithIds(environmentId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

    /// <summary>
    /// Keeps what the environment says of itself. An environment belongs to the user who first published from it
    /// (the server's own to nobody); another user's timeline from it is refused with an InvalidOperationException.
    /// </summary>
    public async Task<TimelineEnvironment> SaveAsync(SystemEnvironment environment, int ownerId, CancellationToken cancellationToken)
    {
        var stored = await GetAsync(environment.EnvironmentId, cancellationToken).ConfigureAwait(false);
        if (stored != null && stored.OwnerId != ownerId)
            throw new InvalidOperationException($"Environment {environment.EnvironmentId} belongs to another user.");

        var updated = new TimelineEnvironment
        {
            EnvironmentId = environment.EnvironmentId,
            OwnerId = ownerId,
            DeviceName = environment.DeviceName ?? stored?.DeviceName,
            DeviceAddress = environment.DeviceAddress ?? stored?.DeviceAddress,
            ApplicationName = environment.ApplicationName ?? stored?.ApplicationName,
            UpdatedUtcTime = DateTime.UtcNow
        };
        return stored == null
            ? await _documentDatabase.CreateAsync(updated, cancellationToken).ConfigureAwait(false)
            : await _documentDatabase.UpdateAsync(updated, cancellationToken).ConfigureAwait(false);
    }

    public void Configure()
    {
        _documentDatabase.Configure(DocumentConfiguration.Create<TimelineEnvironment>()
            .SetDocumentType("TimelineEnvironment")
            .SetComputedId(e => e.EnvironmentId));
    }
}
