using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Shared.Plugins;

/// <summary>Published while a plug-in's services are registered, so that the server can add its own to them.</summary>
public class PluginServicesRegistering
{
    public PluginServicesRegistering(IServiceCollection services)
    {
        Services = services;
    }

    public IServiceCollection Services { get; }
}
