namespace Oblatix.ManicTime.Server.Plugins.Connections;

/// <summary>A plug-in's card among the connections an administrator configures.</summary>
public interface IConnectionConfigurationProvider
{
    /// <summary>
    /// Return null to leave the plug-in out; context.Timelines is null.
    /// </summary>
    Connection GetConnectionConfiguration(ConnectionContext context);
}
