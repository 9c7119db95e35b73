/*
 * Periodically removes expired password resets. A one-shot timer fires an hour after StartAsync
 * and sends the removal through the scoped task runner. It then re-arms itself in the finally
 * block, so each wait starts only after the previous run ends. The timer starts only when the user
 * service reports that users can be edited. StopAsync sets _disposed and disposes the timer, after
 * which ticks do nothing and StartAsync throws.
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
    public class RemoveElapsedPasswordResetsService : IStartupService
    {
        readonly IScopedTaskRunner _scopedTaskRunner;
        readonly IUserService _userService;
        readonly System.Timers.Timer _timer;
        bool _disposed;

        public RemoveElapsedPasswordResetsService(IScopedTaskRunner scopedTaskRunner, IUserService userService)
        {
            _scopedTaskRunner = scopedTaskRunner;
            _userService = userService;
            // AutoReset is false, so the timer fires once per Start; Timer_Elapsed restarts it,
            // which keeps runs from overlapping.
            _timer = new System.Timers.Timer(TimeSpan.FromHours(1).TotalMilliseconds) {AutoReset = false};
            _timer.Elapsed += Timer_Elapsed;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            if (_disposed)
                throw new InvalidOperationException("Object already disposed.");

            // When users can't be edited the timer is never started, so no cleanup ever runs for
            // this instance.
            if (_userService.CanEditUsers)
                _timer.Start();

            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (!_disposed)
            {
                _disposed = true;
                _timer.Dispose();
            }
            return Task.FromResult(true);
        }

        async void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_disposed)
                return;

            try
            {
                using var a = Profiler.NewTask("RemoveAllExpiredPasswordResets");
                // The lambda gets an IUserService from the scoped task runner rather than using
                // the injected _userService.
                await _scopedTaskRunner.ExecuteAsync<IUserService>(e => e.RemoveAllExpiredPasswordResetsAsync(CancellationToken.None));
            }
            catch (OperationCanceledException)
            {
                ApplicationLog.WriteInfo("RemoveAllExpiredPasswordResets cancelled.");
            }
            catch (Exception exception)
            {
                ApplicationLog.WriteError(exception);
            }
            finally
            {
                // The timer is restarted only while StopAsync has not run, because Start on a
                // disposed timer throws.
                if (!_disposed)
                {
                    _timer.Start();
                }
            }
        }
    }
}
