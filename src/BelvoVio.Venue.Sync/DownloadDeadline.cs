/*
 * Gives one download a cancellation token that fires on shutdown, on a total lifetime timer, or on
 * a 30-second progress timer. Each `Progress` call re-arms the progress timer. The first expiry
 * reason is recorded under `gate`, and later reasons are ignored. `Refusal` then turns whatever
 * error ended the download into a `SyncRefusedException` carrying that reason.
 */
namespace BelvoVio.Venue.Sync;

/// One source/authorize deadline with slow-loris/idle protection. A connected source
/// that stops producing body bytes is classified as idle; the overall lease remains.
internal sealed class DownloadDeadline : IDisposable
{
    private static readonly TimeSpan ProgressTimeout = TimeSpan.FromSeconds(30);
    private readonly CancellationTokenSource linked;
    private readonly ITimer total, timer;
    private readonly object gate = new();
    private readonly CancellationTokenSource expired = new();
    private bool receivedBytes, disposed;
    private DownloadFailure failure;

    internal DownloadDeadline(TimeProvider clock, TimeSpan lifetime, CancellationToken shutdown)
    {
        linked = CancellationTokenSource.CreateLinkedTokenSource(shutdown, expired.Token);
        // A one-shot timer; expiry reports `TimeoutTotal` regardless of progress.
        total = clock.CreateTimer(_ => Expire(DownloadFailure.TimeoutTotal), null, lifetime, Timeout.InfiniteTimeSpan);
        timer = clock.CreateTimer(_ => Fire(), null, ProgressTimeout, Timeout.InfiniteTimeSpan);
    }

    private void Fire()
    {
        // Monitor locks are reentrant, so `Expire` can take `gate` again. If no body bytes have
        // arrived, this reports time-to-first-byte; otherwise it reports idle.
        lock (gate)
            Expire(receivedBytes ? DownloadFailure.TimeoutIdle : DownloadFailure.TimeoutTtfb);
    }

    private void Expire(DownloadFailure reason)
    {
        lock (gate)
        {
            // Timer callbacks that race with `Dispose`, or a second timer firing, change nothing.
            if (disposed || failure != DownloadFailure.None) return;
            failure = reason;
            expired.Cancel();
        }
    }

    internal CancellationToken Token => linked.Token;

    internal void Progress()
    {
        lock (gate)
        {
            // Once the token is cancelled, `Progress` throws rather than re-arming a dead timer.
            Token.ThrowIfCancellationRequested();
            receivedBytes = true; // protocol headers are not body progress
            timer.Change(ProgressTimeout, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// A recorded timeout takes priority over the caught error. Otherwise an existing refusal
    /// passes through, and any other error becomes a default refusal.
    /// </summary>
    internal SyncRefusedException Refusal(Exception error)
    {
        lock (gate)
            return failure is not DownloadFailure.None
                ? new SyncRefusedException(failure)
                : error as SyncRefusedException ?? new SyncRefusedException();
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Makes `Dispose` idempotent.
            if (disposed) return;
            disposed = true;
            timer.Dispose();
            total.Dispose();
            linked.Dispose();
            expired.Dispose();
        }
    }
}
