using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared;

public static class TaskExtensions
{
    /// <summary>Lets a task run on without awaiting it; its error is logged.</summary>
    public static void Forget(this Task task)
    {
        task.ContinueWith(t => ApplicationLog.WriteError(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
    }
}
