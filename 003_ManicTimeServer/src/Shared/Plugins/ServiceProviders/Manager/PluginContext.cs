namespace Oblatix.ManicTime.Shared.Plugins.ServiceProviders.Manager;

/// <summary>The plug-in whose services these are.</summary>
public class PluginContext
{
    public PluginContext(PluginSpec spec)
    {
        Spec = spec;
    }

    public PluginSpec Spec { get; }
}
