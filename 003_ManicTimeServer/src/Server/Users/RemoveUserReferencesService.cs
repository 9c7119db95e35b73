/*
 * Removes references to deleted users every minute through the scoped task runner. The timer
 * repeats on its own, so a tick can arrive while a run is still in progress. The _isRunning flag,
 * set under _syncRoot, makes such ticks return without starting a run. StopAsync disposes the
 * timer and sets the field to null, which later ticks treat as stopped.
 */
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;

namespace Oblatix.ManicTime.Server.Users
{
    public class RemoveUserReferencesService : IStartupService
    {
        readonly IScopedTaskRunner _scopedTaskRunner;
        readonly ServerStartupArguments _startupArguments;
        System.Timers.Timer? _timer;
        bool _isRunning;
        readonly object _syncRoot = new object();

        public RemoveUserReferencesService(IScopedTaskRunner scopedTaskRunner, ServerStartupArguments startupArguments)
        {
            _scopedTaskRunner = scopedTaskRunner;
            _startupArguments = startupArguments;

            // AutoReset keeps its default of true, so ticks keep coming every minute no matter how
            // long a run takes.
            _timer = new System.Timers.Timer(TimeSpan.FromMinutes(1).TotalMilliseconds);
            _timer.Elapsed += (s, e) => OnTimerElapsed();
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            _timer!.Start();
            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (_timer != null)
            {
                _timer.Dispose();
                _timer = null;
            }
            return Task.FromResult(true);
        }

        async void OnTimerElapsed()
        {
            // The check and the set happen under one lock, so two ticks can't both start a run. A
            // tick that arrives during a run is dropped, not queued.
            lock (_syncRoot)
            {
                if (_timer == null || _isRunning)
                    return;

                _isRunning = true;
            }

            try
            {
                using var a = Profiler.NewTask("RemoveUserReferences");
                await _scopedTaskRunner.ExecuteAsync<IUserService>(a => a.RemoveAllDeletedUserReferencesAsync(CancellationToken.None));
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the next tick tries again.
                ApplicationLog.WriteError(e);
            }
            finally
            {
                // Clearing the flag lets the next tick start a new run.
                _isRunning = false;
            }
        }
    }
}
