/*
 * Keeps a wall-clock window taken from a remote date and carries it forward on the monotonic
 * timestamp. Observe or TryObserve sets the anchor, with started read from Monotonic before the
 * request; ReadCurrent widens the window as time passes and returns null when it is unset or
 * stale.
 */
using System;
using System.Threading;
using BelvoVio.Venue.Serving;

namespace BelvoVio.Venue.Runtime;

internal class VenueCloudClock : ITrustedServingClock
{
    private sealed record Anchor(long Earliest, long Latest, long Monotonic);
    private readonly TimeProvider time;
    private readonly Func<Exception> refuse;
    private Anchor? anchor;

    internal VenueCloudClock(TimeProvider? time = null, Func<Exception>? refuse = null)
    {
        this.time = time ?? TimeProvider.System;
        this.refuse = refuse ?? VenueRuntimeRefusal.Create;
    }

    internal long Monotonic =>
        (long)time.GetElapsedTime(0, time.GetTimestamp()).TotalMilliseconds;

    internal void Observe(DateTimeOffset date, long started)
    {
        if (!TryObserve(date, started)) throw refuse();
    }

    internal bool TryObserve(DateTimeOffset date, long started)
    {
        var ended = Monotonic;
        var elapsed = ended - started;
        // A round trip over 10 s gives too loose a bound. With date E and elapsed 400, the window
        // is E-5000 to E+6400.
        if (elapsed is < 0 or > 10_000) return false;
        var epoch = date.ToUnixTimeMilliseconds();
        var next = new Anchor(
            epoch - 5_000,
            epoch + 6_000 + elapsed,
            ended);
        var current = ReadCurrent();
        // A window that does not overlap the current one is refused.
        if (current is not null &&
            (next.Latest < current.EarliestUnixMilliseconds ||
             next.Earliest > current.LatestUnixMilliseconds))
            return false;
        Volatile.Write(ref anchor, next);
        return true;
    }

    public ServingClockSample? ReadCurrent()
    {
        var observed = Volatile.Read(ref anchor);
        if (observed is null) return null;
        var ended = Monotonic;
        var elapsed = ended - observed.Monotonic;
        // Anchors older than 15 minutes are dropped; the bounds widen by 1 ms per started 10 s, so
        // 25 000 ms gives 3.
        if (elapsed is < 0 or > 900_000) return null;
        var uncertainty = (elapsed + 9_999) / 10_000;
        return new ServingClockSample(
            observed.Earliest + elapsed - uncertainty,
            observed.Latest + elapsed + uncertainty,
            ended);
    }
}
