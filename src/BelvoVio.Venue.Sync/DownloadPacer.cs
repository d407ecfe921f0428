namespace BelvoVio.Venue.Sync;

/// Default authorize budget: aggregate under API Gateway/default Lambda concurrency
/// even at a brief batch + fresh single-sale overlap. A venue may raise it when it
/// controls current limits and scaling for the whole backend.
public sealed class DownloadPacer
{
    public const int DefaultCallsPerMinute = 54;
    public const int MinimumCallsPerMinute = 1;
    public const int MaximumCallsPerMinute = 600;
    public int CallsPerMinute { get; }
    public static readonly TimeSpan MinimumRetryAfter = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan MaximumRetryAfter = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan MaximumServerBackoff = TimeSpan.FromMinutes(1);

    private readonly TimeProvider time;
    private readonly TimeSpan spacing;
    private readonly Action<DownloadHoldEvent>? report;
    private readonly object gate = new();
    private long nextSlot, holdUntil, holdStarted;
    private DownloadHoldCause? holding;
    private int throttles, serverErrors;

    /// <param name="callsPerMinute">
    /// Default matches the shared authorize budget; a venue that owns the
    /// backend's concurrency and throttle limits may raise it, never unboundedly.
    /// </param>
    public DownloadPacer(TimeProvider time, int callsPerMinute = DefaultCallsPerMinute, Action<DownloadHoldEvent>? report = null)
    {
        // 1–600 calls per minute gives spacing between 60 s and 100 ms.
        if (callsPerMinute is < MinimumCallsPerMinute or > MaximumCallsPerMinute) throw new ArgumentOutOfRangeException(nameof(callsPerMinute));
        this.time = time;
        CallsPerMinute = callsPerMinute;
        this.report = report;
        spacing = TimeSpan.FromTicks(TimeSpan.TicksPerMinute / callsPerMinute);
        // A provider origin is not 0. Use it as the empty-clock boundary.
        nextSlot = holdUntil = time.GetTimestamp();
    }

    public bool Holding
    {
        get
        {
            DownloadHoldEvent? ended;
            bool holding;
            // The getter also emits a pending end event, so a polled hold closes even without a
            // WaitTurnAsync call.
            lock (gate) { holding = holdUntil > time.GetTimestamp(); ended = EndedLocked(); }
            Report(ended);
            return holding;
        }
    }

    private DownloadHoldEvent? EndedLocked()
    {
        var now = time.GetTimestamp();
        // The end event is produced once: holding is cleared after the deadline passes.
        if (holding is not { } cause || holdUntil > now) return null;
        holding = null;
        // The hold lasted until its deadline, however much later the end is observed.
        return new DownloadHoldEvent(false, cause, Seconds(time.GetElapsedTime(holdStarted, holdUntil)));
    }
    /// <summary>
    /// Rounds half away from zero and saturates. Example: 2.5 s gives 3.
    /// </summary>
    private static int Seconds(TimeSpan span) => int.CreateSaturating(Math.Round(span.TotalSeconds, MidpointRounding.AwayFromZero));

    private void Report(DownloadHoldEvent? value)
    {
        if (value is null || report is null) return;
        try { report(value); }
        // A reporter defect may lose its notification value after the pacer committed
        // the transition, but the transition and every following wait still proceed.
        catch { }
    }

    /// A reservation plus held time is still exactly one venue/AWS call. Held errors
    /// do not shift the reserved lattice, so a queued request cannot enlarge the
    /// aggregate budget by re-slotting itself. Holding waiters then fail immediately;
    /// callers resume same-sale work only after the boundary, so the authorize-before-
    /// consume invariant holds with zero speculative calls.
    /// Delay blocks for the reserved insertion time on success; throws while holding.
    public async ValueTask WaitTurnAsync(CancellationToken cancellation)
    {
        TimeSpan pause;
        DownloadHoldEvent? ended;
        lock (gate)
        {
            var now = time.GetTimestamp();
            // While held, callers fail at once and reserve no slot, so nextSlot is not advanced.
            if (holdUntil > now) throw HoldRefusal();
            ended = EndedLocked();
            // Slots are spaced by one interval from the later of now and the last reservation.
            // Example: at 54/min, the spacing is about 1.11 s.
            var reserved = Math.Max(now, nextSlot);
            nextSlot = reserved + Ticks(spacing);
            pause = time.GetElapsedTime(now, reserved);
        }
        Report(ended);
        if (pause <= TimeSpan.Zero) return;
        await Task.Delay(pause, time, cancellation);
        // A hold that began during the wait still refuses the call, even though the slot has
        // already been consumed.
        lock (gate) if (holdUntil > time.GetTimestamp()) throw HoldRefusal();
    }

    private SyncRefusedException HoldRefusal() => new(holding == DownloadHoldCause.ServerError ? DownloadFailure.AuthorizeUnavailable : DownloadFailure.AuthorizeThrottled) { LocalHold = true };

    /// <summary>
    /// Converts a span to provider timestamp ticks using the provider's frequency, not TimeSpan
    /// ticks.
    /// </summary>
    private long Ticks(TimeSpan span) => (long)(span.TotalSeconds * time.TimestampFrequency);

    private (DownloadHoldEvent? Ended, DownloadHoldEvent? Started) Hold(TimeSpan span, DownloadHoldCause cause)
    {
        var ended = EndedLocked(); var now = time.GetTimestamp(); var until = now + Ticks(span);
        // A shorter hold never shortens an active one; only a later deadline extends it and
        // reports a start.
        if (until <= holdUntil) return (ended, null);
        // holdStarted is kept across extensions, so the end event measures the whole continuous
        // hold.
        if (holding is null) holdStarted = now;
        holdUntil = until; holding = cause;
        return (ended, new DownloadHoldEvent(true, cause, Seconds(span)));
    }

    /// A server Retry-After, clamped to the retry bounds, sets the hold; without one,
    /// local exponential backoff decides it.
    public void Throttled(TimeSpan? retryAfter)
    {
        (DownloadHoldEvent? ended, DownloadHoldEvent? started) transition;
        lock (gate)
        {
            throttles = int.Min(throttles + 1, 16);
            // Doubles from 1 s, capped at 256 s (2^8); the counter itself saturates at 16. The
            // result is then clamped to 1 s–5 min.
            var backoff = TimeSpan.FromSeconds(1 << int.Min(throttles - 1, 8));
            var requested = retryAfter ?? backoff;
            transition = Hold(requested < MinimumRetryAfter ? MinimumRetryAfter : requested > MaximumRetryAfter ? MaximumRetryAfter : requested, DownloadHoldCause.Throttled);
        }
        Report(transition.ended); Report(transition.started);
    }

    public void ServerError()
    {
        (DownloadHoldEvent? ended, DownloadHoldEvent? started) transition;
        lock (gate)
        {
            serverErrors = int.Min(serverErrors + 1, 16);
            // Backoff runs 1, 2, 4 … 64 s, then is cut to the 60 s server maximum.
            var backoff = TimeSpan.FromSeconds(1 << int.Min(serverErrors - 1, 6));
            transition = Hold(backoff > MaximumServerBackoff ? MaximumServerBackoff : backoff, DownloadHoldCause.ServerError);
        }
        Report(transition.ended); Report(transition.started);
    }

    /// <summary>
    /// Any answered call resets both backoff sequences to their first step.
    /// </summary>
    public void Answered() { lock (gate) { throttles = 0; serverErrors = 0; } }
}
