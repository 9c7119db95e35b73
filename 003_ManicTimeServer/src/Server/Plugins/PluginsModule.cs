using Autofac;
using Oblatix.ManicTime.Server.Plugins.Connections;
using Oblatix.ManicTime.Server.Plugins.Scheduler;

namespace Oblatix.ManicTime.Server.Plugins;

/// <summary>What the plug-ins register with, and what keeps their tag combinations, one for the server.</summary>
public class PluginsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ConnectionRegistry>().SingleInstance();
        builder.RegisterType<PluginSchedulerRegistry>().SingleInstance();
        builder.RegisterType<TagCombinationsCache>().SingleInstance();
    }
}
