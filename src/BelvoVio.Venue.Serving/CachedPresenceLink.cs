namespace BelvoVio.Venue.Serving;

/// <summary>
/// A SHORT cache over another link source: a read within <see cref="PresenceLinkSources.CacheLifetime"/>
/// of the last successful one returns it; a read that found no link is not cached.
/// </summary>
public sealed class CachedPresenceLink(IPresenceLinkSource inner, TimeProvider? time = null) : IPresenceLinkSource
{
    IPresenceLinkSource source = inner;
    readonly TimeProvider clock = time ?? TimeProvider.System;
    readonly object gate = new();
    (PresenceLink? Link, long At)? cached;

    public PresenceLink? Read()
    {
        // The lock keeps concurrent callers from racing on the cache and from reading the inner
        // source at once.
        lock (gate)
        {
            var now = clock.GetTimestamp();
            if (cached is { } hit && clock.GetElapsedTime(hit.At, now) < PresenceLinkSources.CacheLifetime)
                return hit.Link;

            var link = source.Read();
            // A missing link clears the cache, so the next read asks the source again instead of
            // repeating the miss.
            cached = link is null ? null : (link, now);
            return link;
        }
    }
}
