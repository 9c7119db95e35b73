namespace Oblatix.ManicTime.Server.Plugins.Scheduler;

/// <summary>A plug-in's background work, started with the server and stopped with it.</summary>
public interface IPluginScheduler
{
    void Start();

    /// <summary>
    /// Counterpart of Start; ends the background work that Start began.
    /// </summary>
    void Stop();
}
