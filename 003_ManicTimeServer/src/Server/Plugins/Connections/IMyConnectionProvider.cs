namespace Oblatix.ManicTime.Server.Plugins.Connections;

/// <summary>A plug-in's card among the signed-in user's connections; null when it has none for the user.</summary>
public interface IMyConnectionProvider
{
    /// <summary>
    /// Return null to leave the plug-in out; context includes timelines.
    /// </summary>
    Connection GetMyConnection(ConnectionContext context);
}
