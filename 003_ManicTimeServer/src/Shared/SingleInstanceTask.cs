namespace Oblatix.ManicTime.Shared;

/// <summary>Runs work one at a time: a call while it runs does not run it again (it waits for the running one if asked to).</summary>
public class SingleInstanceTask
{
    private readonly object _syncRoot = new();
    private Task _running;

    /// <summary>True when this call ran the work.</summary>
    public async Task<bool> ExecuteIfNotRunningAsync(Func<Task> action, bool waitIfRunning)
    {
        Task running;
        bool started;
        lock (_syncRoot)
        {
            started = _running == null;
            if (started)
                _running = RunAsync(action);
            running = _running;
        }

        if (started)
        {
            await running.ConfigureAwait(false);
            return true;
        }

        if (waitIfRunning)
            await running.ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
        return false;
    }

    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            // the caller sets _running before the work can end
            await Task.Yield();
            await action().ConfigureAwait(false);
        }
        finally
        {
            lock (_syncRoot)
                _running = null;
        }
    }
}
