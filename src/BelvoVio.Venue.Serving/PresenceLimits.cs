/*
 * Rate limits and a refusal memory for presence requests. A token bucket meters one caller, a map
 * of buckets keyed by peer meters many, and a cache keeps hashed challenge ids for a fixed
 * lifetime. All three read time only through the TimeProvider passed to each call, and none of
 * them takes a lock.
 */
using System.Buffers;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelvoVio.Venue.Serving;

public readonly record struct PresenceAttestResult(int Status, TimeSpan? RetryAfter = null);

public readonly record struct PresenceAnswer(int Status, string? Error = null, int? RetryAfterSeconds = null);

/// <summary>
/// A token bucket counted in ticks: it holds up to capacity tokens and refills perMinute tokens a
/// minute; a refusal says how many seconds until the next token.
/// </summary>
internal sealed class PresenceTokenBucket
{
    const long TicksPerMinute = 600_000_000; // 10 ticks/us * 1_000_000 us/s * 60 s

    readonly long capacity, perMinute;
    long units, updated;

    internal PresenceTokenBucket(int capacity, int perMinute, long now)
    {
        if (capacity < 1 || perMinute < 1) throw new ArgumentOutOfRangeException(nameof(capacity));
        // One token is TicksPerMinute units, so the bucket holds capacity tokens and starts full.
        this.capacity = capacity * TicksPerMinute;
        this.perMinute = perMinute;
        units = this.capacity;
        updated = now;
    }

    internal bool TryTake(TimeProvider time, out int retryAfterSeconds)
    {
        Refill(time);
        if (units >= TicksPerMinute) { units -= TicksPerMinute; retryAfterSeconds = 0; return true; }
        long perSecond = perMinute * TimeSpan.TicksPerSecond;
        // The shortfall is divided by the units gained per second and rounded up. For example,
        // with perMinute 6 and units 0, perSecond is 60,000,000, and 600,000,000 plus 59,999,999,
        // divided by 60,000,000, gives 10 seconds.
        retryAfterSeconds = (int)Math.Max(1, (TicksPerMinute - units + perSecond - 1) / perSecond);
        return false;
    }

    internal bool Full(TimeProvider time)
    {
        Refill(time);
        return units >= capacity;
    }

    void Refill(TimeProvider time)
    {
        long now = time.GetTimestamp();
        long ticks = time.GetElapsedTime(updated, now).Ticks;
        updated = now;
        // Each elapsed tick adds perMinute units, so one minute adds perMinute tokens. Capping the
        // ticks at capacity before multiplying keeps a long idle gap from overflowing the product.
        if (ticks > 0) units = Math.Min(capacity, units + Math.Min(ticks, capacity) * perMinute);
    }
}

internal sealed class PresencePeerBuckets
{
    int capacity;
    int perMinute;
    int maximumPeers;
    readonly Dictionary<Guid, PresenceTokenBucket> buckets = new();

    public PresencePeerBuckets(int capacity, int perMinute, int maximumPeers)
    {
        this.capacity = capacity;
        this.perMinute = perMinute;
        this.maximumPeers = maximumPeers;
    }

    internal int Count => buckets.Count;

    internal bool TryTake(Guid peer, TimeProvider time, out int retryAfterSeconds)
    {
        if (!buckets.TryGetValue(peer, out var bucket))
        {
            if (buckets.Count >= maximumPeers)
            {
                // A full bucket has nothing left to remember, because a new bucket also starts
                // full, so dropping it loses no limit.
                foreach (var idle in buckets.Where(p => p.Value.Full(time)).Select(p => p.Key).ToArray())
                    buckets.Remove(idle);
            }
            // If every tracked peer is still draining, the new peer is refused rather than
            // tracked.
            if (buckets.Count >= maximumPeers) { retryAfterSeconds = 1; return false; }
            bucket = new(capacity, perMinute, time.GetTimestamp());
            buckets.Add(peer, bucket);
        }
        return bucket.TryTake(time, out retryAfterSeconds);
    }
}

internal sealed class PresenceNegativeCache
{
    TimeSpan lifetime;
    readonly Dictionary<string, long> entries;
    readonly Queue<(string Hash, long At)> order;

    public PresenceNegativeCache(int capacity, TimeSpan lifetime)
    {
        this.lifetime = lifetime;
        entries = new(StringComparer.Ordinal);
        order = new();
        Capacity = capacity;
    }

    internal int Capacity { get; }
    internal int Count => entries.Count;

    /// <summary>
    /// Entries are stored under the SHA-256 hex of the id's "D" form, not under the id itself.
    /// </summary>
    internal static string Key(Guid challengeId) =>
        Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes(challengeId.ToString("D"))));

    internal bool Contains(Guid challengeId, TimeProvider time)
    {
        Expire(time);
        return entries.ContainsKey(Key(challengeId));
    }

    internal void Add(Guid challengeId, TimeProvider time)
    {
        Expire(time);
        var hash = Key(challengeId);
        var now = time.GetTimestamp();
        entries[hash] = now;
        order.Enqueue((hash, now));
        while (entries.Count > Capacity) Evict();
    }

    void Expire(TimeProvider time)
    {
        var now = time.GetTimestamp();
        while (order.TryPeek(out var head) && time.GetElapsedTime(head.At, now) >= lifetime) Evict();
    }

    void Evict()
    {
        var (hash, at) = order.Dequeue();
        // A re-added hash leaves its older queue item behind. The timestamp check keeps that item
        // from removing the newer entry.
        if (entries.TryGetValue(hash, out var stored) && stored == at) entries.Remove(hash);
    }
}
