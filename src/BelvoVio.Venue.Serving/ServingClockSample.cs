/*
 * Pairs an earliest-to-latest Unix-millisecond wall-clock bound with a monotonic millisecond
 * reading.
 */
namespace BelvoVio.Venue.Serving;

public sealed record ServingClockSample(
    long EarliestUnixMilliseconds,
    long LatestUnixMilliseconds,
    long MonotonicMilliseconds);
