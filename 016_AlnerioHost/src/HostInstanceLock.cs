namespace Alnerio.Host;

/// <summary>
/// Cross-process, per-terminal mutual exclusion for the host, and nothing else's concern.
/// Kept separate from <see cref="HostHandshake"/> so the pure record there carries no platform
/// assumption the tests would inherit.
/// </summary>
public static class HostInstanceLock
{
    /// <summary>
    /// Takes the named machine-wide lock, or returns <c>null</c> when another process already
    /// holds it, so two hosts cannot both serve one terminal.
    /// </summary>
    public static IDisposable? TryAcquire(string name)
    {
        // The mutex is owned by the creating thread; it must be disposed from this process to
        // release the name.
        System.Threading.Mutex mutex;
        bool acquired;
        try
        {
            // The first instance creates and owns the mutex; every later one opens the
            // existing one and learns acquired == false.
            mutex = new System.Threading.Mutex(initiallyOwned: true, name, out acquired);
        }
        catch (UnauthorizedAccessException)
        {
            // Another account's host already created the lock, and this run cannot open it. That
            // is the same conclusion as losing the race below.
            return null;
        }

        if (acquired) return new Held(mutex);

        // Not owned here, so disposing only closes this process's handle to another host's mutex.
        mutex.Dispose();
        return null;
    }

    /// <summary>Sole owner of the lock; disposing it is what releases the handle.</summary>
    private sealed class Held(System.Threading.Mutex mutex) : IDisposable
    {
        public void Dispose() => mutex.Dispose();
    }
}
