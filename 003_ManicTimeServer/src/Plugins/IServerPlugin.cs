using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.ManicTime.Plugins;

/// <summary>
/// A plug-in's entry: the class of a plug-in assembly that the server makes at its start (see PluginManager). The plug-in
/// registers its own services, then, once they are built over the server's, registers its parts (connections, schedulers).
/// </summary>
public interface IServerPlugin
{
    PluginSpec Spec { get; }

    void RegisterServices(IServiceCollection services);

    void Start(IServiceProvider services);
}
