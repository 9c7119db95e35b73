/*
 * Starts every registered plugin scheduler when the server starts and stops them on shutdown,
 * reading all plugins' scheduler arrays from the shared registry as one flat sequence.
 */
using Oblatix.ManicTime.Shared.StartupServices;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Plugins.Scheduler;

public class PluginSchedulersStartUpService : IStartupService
{
  private readonly PluginSchedulerRegistry _pluginSchedulerRegistry;
  private readonly ILogger<PluginSchedulersStartUpService> _logger;

  public PluginSchedulersStartUpService(
    PluginSchedulerRegistry pluginSchedulerRegistry,
    ILogger<PluginSchedulersStartUpService> logger)
  {
    _pluginSchedulerRegistry = pluginSchedulerRegistry;
    _logger = logger;
  }

  public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
  {
    var schedulers = _pluginSchedulerRegistry.Schedulers.SelectMany(a => a.Value);

    foreach (var schedulerToStart in schedulers)
    {
      // Errors are caught per scheduler and only logged, so one failing scheduler does not keep
      // the rest from starting.
      try
      {
        schedulerToStart.Start();
      }
      catch (Exception e)
      {
        _logger.LogError(e, $"Could not start plugin scheduler {schedulerToStart.GetType()}");
      }
    }

    // Returns Ok even when some schedulers failed to start.
    return Task.FromResult(StartupServiceStartResult.Ok);
  }

  public Task StopAsync(CancellationToken cancellationToken)
  {
    var schedulers = _pluginSchedulerRegistry.Schedulers.SelectMany(a => a.Value);

    foreach (var schedulerToStop in schedulers)
    {
      // Same per-scheduler isolation on shutdown: a failing Stop is logged and the loop moves on
      // to the next one.
      try
      {
        schedulerToStop.Stop();
      }
      catch (Exception e)
      {
        _logger.LogError(e, $"Could not stop plugin scheduler {schedulerToStop.GetType()}");
      }
    }

    return Task.FromResult(true);
  }
}
