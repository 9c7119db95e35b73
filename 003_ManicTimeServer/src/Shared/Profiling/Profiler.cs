using System.Collections.Concurrent;
using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>Times named tasks: how often each ran and for how long in all; counts the errors of each kind.</summary>
public static class Profiler
{
    internal static readonly ConcurrentDictionary<string, (int Count, TimeSpan Total)> Tasks = new();

    internal static readonly ConcurrentDictionary<string, int> Errors = new();

    public static IDisposable Task(string name) => NewTask(name);

    public static void Error(Exception exception, string message) => Errors.AddOrUpdate(message, 1, (_, count) => count + 1);

    public static IDisposable NewTask(string name)
    {
        var stopwatch = Stopwatch.StartNew();
        return new Disposable(() => Tasks.AddOrUpdate(name, (1, stopwatch.Elapsed), (_, t) => (t.Count + 1, t.Total + stopwatch.Elapsed)));
    }
}
