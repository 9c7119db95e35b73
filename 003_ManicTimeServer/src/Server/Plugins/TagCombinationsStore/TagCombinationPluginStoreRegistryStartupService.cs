/*
 * At startup, begins the observer's subscription so plugins that register services afterwards
 * receive a tag combination store. Stopping does nothing; the subscription ends only when the
 * observer is disposed.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public class TagCombinationPluginStoreRegistryStartupService : IStartupService
{
    private readonly TagCombinationPluginStoreObserver _tagCombinationPluginStoreObserver;

    public TagCombinationPluginStoreRegistryStartupService(TagCombinationPluginStoreObserver tagCombinationPluginStoreObserver)
    {
        _tagCombinationPluginStoreObserver = tagCombinationPluginStoreObserver;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _tagCombinationPluginStoreObserver.ObservePluginRegistrations();
        // No asynchronous work is needed, so a default result is returned as an already completed
        // task.
        return Task.FromResult(default(StartupServiceStartResult));
    }


    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
