/*
 * Subscribes to plugin service registration events and, for each one, adds a transient
 * ITagCombinationStore backed by TagCombinationStore to that plugin's services.
 * ObservePluginRegistrations must run before plugins register, or they get no store; Dispose ends
 * the subscription.
 */
using System;
using Oblatix.ManicTime.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public class TagCombinationPluginStoreObserver : IDisposable
{
    private readonly IObservable<PluginServicesRegistering> _pluginServicesRegisteringObservable;
    private IDisposable? _pluginServicesRegisteringSubscription;

    public TagCombinationPluginStoreObserver(IObservable<PluginServicesRegistering> pluginServicesRegisteringObservable)
    {
        _pluginServicesRegisteringObservable = pluginServicesRegisteringObservable;
    }

    public void ObservePluginRegistrations()
    {
        // Guard keeps repeated calls from subscribing the handler more than once.
        if (_pluginServicesRegisteringSubscription == null)
        {
            _pluginServicesRegisteringSubscription = _pluginServicesRegisteringObservable.Subscribe(OnPluginServicesRegistering);
        }
    }

    public void OnPluginServicesRegistering(PluginServicesRegistering pluginServicesRegistering)
    {
        // Transient, so each resolution builds a new TagCombinationStore, whose constructor reads
        // the plugin id from a PluginContext.
        pluginServicesRegistering.Services
            .AddTransient<Oblatix.ManicTime.Plugins.TagCombinationsStore.ITagCombinationStore, Oblatix.ManicTime.Server.Plugins.TagCombinationsStore.TagCombinationStore>();
    }

    public void Dispose()
    {
        _pluginServicesRegisteringSubscription?.Dispose();
    }
}
