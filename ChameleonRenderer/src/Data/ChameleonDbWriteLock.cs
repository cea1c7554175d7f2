/*
 * Lets one caller save at a time: EnterAsync awaits a one-slot semaphore and returns a handle
 * whose Dispose releases it.
 */
namespace ChameleonRenderer.Data;

/// <summary>One process-wide lock that serializes saves to the SQLite database.</summary>
public static class ChameleonDbWriteLock
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<IDisposable> EnterAsync()
    {
        await Gate.WaitAsync().ConfigureAwait(false);
        return new Releaser();
    }

    private sealed class Releaser : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            // A repeat Dispose of the same handle releases nothing.
            if (Interlocked.Exchange(ref _released, 1) == 0)
                Gate.Release();
        }
    }
}
