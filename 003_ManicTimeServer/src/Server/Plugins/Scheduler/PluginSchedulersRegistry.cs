/*
 * Keeps each plugin's schedulers under its plugin id so they can be stopped together on
 * unregister.
 */
using Oblatix.ManicTime.Shared.Helpers;

namespace Oblatix.ManicTime.Server.Plugins.Scheduler;

public class PluginSchedulerRegistry
{
  public readonly Dictionary<string, IPluginScheduler[]> Schedulers = new();

  public void Register(string pluginId, IPluginScheduler[] schedulers)
  {
    // Add throws on a duplicate plugin id.
    Schedulers.Add(pluginId, schedulers);
  }

  public void Unregister(string pluginId)
  {
    Schedulers[pluginId].Each(a => a.Stop());
    Schedulers.Remove(pluginId);
  }
}
