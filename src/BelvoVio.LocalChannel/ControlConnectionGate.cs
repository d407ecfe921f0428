/*
 * Serialises control connections through one single-slot semaphore. A caller waits for the slot up
 * to a bound, then gets a disposable entry whose disposal frees the slot.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BelvoVio.LocalChannel;

/// <summary>Admits one control connection at a time (spec 10): a second one
/// waits at most MaxWait and is then refused.</summary>
public sealed class ControlConnectionGate
{
    public static ControlConnectionGate Process { get; } = new();
    public static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(30);
    public const string BusyReason = "controlBusy";

    private readonly SemaphoreSlim gate = new(1, 1);
    internal bool Held => gate.CurrentCount == 0;

    public Task<IDisposable> EnterAsync(CancellationToken cancellation) => EnterAsync(cancellation, MaxWait);
    internal async Task<IDisposable> EnterAsync(CancellationToken cancellation, TimeSpan maxWait)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        bounded.CancelAfter(maxWait);
        try { await gate.WaitAsync(bounded.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw new ChannelRefusedException(gate.CurrentCount == 0 ? BusyReason : "handshakeTimeout"); }
        return new Entry(gate);
    }

    private sealed class Entry(SemaphoreSlim gate) : IDisposable
    {
        private SemaphoreSlim? held = gate;
        /// <summary>
        /// Exchange clears the field, so a second Dispose releases nothing and each entry frees the
        /// slot at most once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref held, null)?.Release();
    }
}
