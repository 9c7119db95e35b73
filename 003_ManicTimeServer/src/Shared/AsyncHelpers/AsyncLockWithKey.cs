namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One lock a key; a key's lock is dropped when nobody holds or waits for it (usePool). A null key is refused,
/// or taken as the empty key with useDefaultWhenNoKeyProvided.
/// </summary>
public class AsyncLockWithKey
{
    private readonly bool _usePool;
    private readonly bool _useDefaultWhenNoKeyProvided;
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new();

    public AsyncLockWithKey(bool usePool = true, bool useDefaultWhenNoKeyProvided = false)
    {
        _usePool = usePool;
        _useDefaultWhenNoKeyProvided = useDefaultWhenNoKeyProvided;
    }

    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken = default)
    {
        key ??= _useDefaultWhenNoKeyProvided ? "" : throw new ArgumentNullException(nameof(key));
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            var entry = _locks.TryGetValue(key, out var existing) ? existing : (new SemaphoreSlim(1, 1), 0);
            _locks[key] = (entry.Item1, entry.Item2 + 1);
            semaphore = entry.Item1;
        }
        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            Leave(key);
            throw;
        }
        return new Disposable(() =>
        {
            semaphore.Release();
            Leave(key);
        });
    }

    private void Leave(string key)
    {
        lock (_locks)
        {
            var entry = _locks[key];
            if (entry.Users == 1 && _usePool)
                _locks.Remove(key);
            else
                _locks[key] = (entry.Semaphore, entry.Users - 1);
        }
    }
}
