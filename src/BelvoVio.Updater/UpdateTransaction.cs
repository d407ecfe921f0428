namespace BelvoVio.Updater;

/// <summary>
/// One update lease at a time: TryAcquire hands out the lease, or null while it is held, and never
/// waits. No gateway migration is ever opened in this tree, so MigrationOpen stays false; the fork
/// state and the app's presence come from the services that keep them.
/// </summary>
public sealed class UpdateTransaction(Func<bool>? forkSuspected = null, Func<bool>? appPresent = null) : IUpdateTransaction
{
    private readonly SemaphoreSlim lease = new(1, 1);

    public IDisposable? TryAcquire() => lease.Wait(0) ? new Lease(lease) : null;

    public bool MigrationOpen => false;

    public bool ForkSuspected => forkSuspected?.Invoke() ?? false;

    public bool AppPresent => appPresent?.Invoke() ?? false;

    private sealed class Lease(SemaphoreSlim lease) : IDisposable
    {
        private int released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref released, 1) == 0) lease.Release();
        }
    }
}
