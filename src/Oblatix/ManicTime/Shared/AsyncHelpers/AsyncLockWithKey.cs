using System;
using System.Reactive.Disposables;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One holder at a time for each key; holders of different keys do not wait for each other.
/// </summary>
public class AsyncLockWithKey(bool enableDebugLogging = false)
{
    private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new();

    /// <summary>
    /// Waits for the key's lock; disposing the result releases it.
    /// </summary>
    public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken = default)
    {
        SemaphoreSlim semaphore;
        lock (_locks)
        {
            _locks.TryGetValue(key, out var entry);
            semaphore = entry.Semaphore ?? new SemaphoreSlim(1, 1);
            _locks[key] = (semaphore, entry.Users + 1);
        }

        if (enableDebugLogging && semaphore.CurrentCount == 0)
        {
            ApplicationLog.WriteInfo("Waiting for lock " + key);
        }

        try
        {
            await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            Release(key, isHeld: false);
            throw;
        }

        return Disposable.Create(() => Release(key, isHeld: true));
    }

    private void Release(string key, bool isHeld)
    {
        lock (_locks)
        {
            var (semaphore, users) = _locks[key];
            if (isHeld)
            {
                semaphore.Release();
            }

            if (users == 1)
            {
                _locks.Remove(key);
            }
            else
            {
                _locks[key] = (semaphore, users - 1);
            }
        }
    }
}
