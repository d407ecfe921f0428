namespace BelvoVio.Server.Core.Util;

/// <summary>
/// Monotonic edge signal with bounded latency and no polling. Set() releases the
/// current waiter plus any that raced in; the producer owns any coalescing bound.
/// WaitAsync resolves when set, when the timeout elapses (the backstop), or when cancelled.
/// </summary>
public sealed class AsyncSignal
{
    private readonly object _lock = new();
    private TaskCompletionSource _tcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Set()
    {
        // The old source is captured and replaced under the lock, so each waiter is completed
        // exactly once and later waiters get the fresh one.
        TaskCompletionSource current;
        lock (_lock)
        {
            current = _tcs;
            _tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        // Completed outside the lock; with asynchronous continuations no awaiter runs while Set is
        // still inside.
        current.TrySetResult();
    }

    public async Task WaitAsync(TimeSpan timeout, CancellationToken ct)
    {
        Task waitFor;
        // Waiters that snapshot before Set are released by it; those that snapshot after wait for
        // the next Set.
        lock (_lock) waitFor = _tcs.Task;
        if (timeout < TimeSpan.Zero) timeout = TimeSpan.Zero;
        // A cancelled delay finishes WhenAny too, so the next line turns cancellation into an
        // exception instead of a silent return.
        await Task.WhenAny(waitFor, Task.Delay(timeout, ct)).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
    }
}
