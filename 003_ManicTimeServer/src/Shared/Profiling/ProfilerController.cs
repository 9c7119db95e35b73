using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Profiling;

public static class ProfilerController
{
    /// <summary>Writes the timed tasks, the counted errors and the application's running time to the log.</summary>
    public static void Stop(Func<TimeSpan> getAppTime)
    {
        var tasks = Profiler.Tasks.OrderBy(t => t.Key)
            .Select(t => $"{t.Key}: {t.Value.Count}x, {t.Value.Total.TotalMilliseconds:0} ms");
        var errors = Profiler.Errors.OrderBy(e => e.Key).Select(e => $"{e.Key} {e.Value}x");
        ApplicationLog.WriteInfo($"Application time: {getAppTime()}. " + string.Join("; ", tasks.Concat(errors)));
    }
}
