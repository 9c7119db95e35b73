/*
 * Runs scheduled timesheet report sending from a one-minute polling loop, letting a send go ahead
 * only at minute 0 or 30 of the local hour and never while an earlier send from this scheduler is
 * still running. Each run passes the current UTC time to
 * TimesheetReportEmailSender.SendScheduledReportsAsync through the scoped task runner.
 */
using Oblatix.ManicTime.Server.Web.ScopedTasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Time;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Timesheets.EmailReports;

public class TimesheetMailSenderScheduler
{
    private readonly ILogger<TimesheetMailSenderScheduler> _logger;
    private readonly AsyncTaskScheduler _taskScheduler;
    private readonly IScopedTaskRunner _scopedTaskRunner;

    /// <summary>
    /// Set under _syncRoot before a send starts and cleared in finally, so a failed send does not
    /// block later ticks.
    /// </summary>
    private bool _isRunning;
    private readonly object _syncRoot = new();

    public TimesheetMailSenderScheduler(
        ILogger<TimesheetMailSenderScheduler> logger,
        IScopedTaskRunner scopedTaskRunner)
    {
        _logger = logger;
        _taskScheduler = new(OnTimerElapsed);
        _scopedTaskRunner = scopedTaskRunner;
    }

    public Task StopAsync() => _taskScheduler.StopAsync();

    public void Schedule(TimeSpan time) => _taskScheduler.Schedule(time);

    private async Task<TimeSpan?> OnTimerElapsed(CancellationToken cancellationToken)
    {
        try
        {
            lock (_syncRoot)
            {
                if (_isRunning)
                    return TimeSpan.FromMinutes(1);

                // Uses the local clock: 10:17 gives 17 and is skipped, 10:30 gives 30 % 30 = 0 and
                // runs, and 10:00 gives 0 and runs.
                var minutes = DateTime.Now.Minute;
                if (minutes > 0 && minutes % 30 != 0)
                    return TimeSpan.FromMinutes(1);

                _isRunning = true;
            }

            try
            {
                using var scopedTask = Profiler.NewTask("TimesheetMailSender.SendScheduledReportsAsync");
                await _scopedTaskRunner.ExecuteAsync<TimesheetReportEmailSender>(
                    async sender => await sender.SendScheduledReportsAsync((DateTimeSeconds)DateTime.UtcNow, cancellationToken),
                    cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _isRunning = false;
            }
        }
        catch (OperationCanceledException ex) when(ex.CancellationToken == cancellationToken)
        {
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, ex.Message);
        }
        return TimeSpan.FromMinutes(1);
    }
}
