/*
 * Hooks the report mail scheduler into application start and stop: the first check is scheduled
 * one minute after start, start reports success at once, and stop waits for the scheduler to
 * finish stopping.
 */
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Server.Timesheets.EmailReports;

public class TimesheetMailStartupService : IStartupService
{
    private readonly TimesheetMailSenderScheduler _timesheetMailSenderScheduler;
        
    public TimesheetMailStartupService(TimesheetMailSenderScheduler timesheetMailSenderScheduler)
    {
        _timesheetMailSenderScheduler = timesheetMailSenderScheduler;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _timesheetMailSenderScheduler.Schedule(TimeSpan.FromMinutes(1));
        return Task.FromResult(StartupServiceStartResult.Success);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _timesheetMailSenderScheduler.StopAsync().ConfigureAwait(false);
    }
}
