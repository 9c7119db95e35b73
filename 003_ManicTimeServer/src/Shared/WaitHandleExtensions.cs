namespace Oblatix.ManicTime.Shared;

public static class WaitHandleExtensions
{
    /// <summary>Sets the handle, ignoring a handle that was already disposed.</summary>
    public static void SafeSet(this EventWaitHandle waitHandle)
    {
        try
        {
            waitHandle.Set();
        }
        catch (ObjectDisposedException)
        {
        }
    }
}
