/*
 * Starts a one-time background pass that renames duplicate usernames, about 15 seconds after the
 * service starts. StartAsync launches the async void method without awaiting it and reports
 * Success at once, so startup never waits on the rename or sees its errors. The service's own
 * token source supplies the token for both the delay and the rename.
 */
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.StartupServices;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users
{
    public class RenameDuplicateUsernamesService : IStartupService
    {
        readonly IUserService _userService;
        /// <summary>
        /// Owned by this service; the token passed to StartAsync is not used for the background
        /// work.
        /// </summary>
        readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        public RenameDuplicateUsernamesService(IUserService userService)
        {
            _userService = userService;
        }

        public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
        {
            // Not awaited: failures surface only as log entries written inside
            // RemoveDuplicateUsernamesAsync.
            RemoveDuplicateUsernamesAsync(_cancellationTokenSource.Token);

            return Task.FromResult(StartupServiceStartResult.Success);
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            return Task.FromResult(true);
        }

        async void RemoveDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Wait for startup to complete to avoid startup delay
                await Task.Delay(TimeSpan.FromSeconds(15), cancellationToken).ConfigureAwait(false);

                using var profilerTask = Profiler.NewTask("RenameDuplicateUsernamesService.RemoveDuplicateUsernames");

                // Runs once per StartAsync call, with no retry after a failure.
                await _userService.RenameDuplicateUsernamesAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the delay or the rename is logged as info, not as an error.
                ApplicationLog.WriteInfo("Renaming duplicate usernames cancelled.");
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }
    }
}
