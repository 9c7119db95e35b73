using Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.ManicTime.Shared.Timelines.ExternalSources;

/// <summary>The outside sources of timelines: the readers the started plug-ins register, by source name.</summary>
public class TimelineSourceRegistry
{
    private readonly PluginManager _pluginManager;

    public TimelineSourceRegistry(PluginManager pluginManager)
    {
        _pluginManager = pluginManager;
    }

    /// <summary>The reader of the source, or null when no plug-in reads it.</summary>
    public IExternalSourceActivityReader GetExternalSourceActivityReader(string sourceName) =>
        _pluginManager.GetServices<IExternalSourceActivityReader>().FirstOrDefault(r => r.SourceName == sourceName);
}
