using System.Globalization;

namespace BelvoVio.Venue.Sync;

/// Bounded, low-cardinality diagnostic for per-sale damage (never path, host, or
/// payload data). The first occurrence of a sale's failure class is emitted; repeats
/// inside the window are counted and carried on the next line emitted after it.
public abstract class SaleFailureLog
{
    /// A single venue can have a large number of distinct sales; this cap only bounds
    /// the collector memory of a catalogue-enumeration attack. Saturation evicts only
    /// entries whose window has elapsed; if none has, new sales are not tracked, so a
    /// still-printing sale can neither be silenced nor miscounted.
    public const int MaximumTracked = 1024;

    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    private readonly TimeProvider time;
    private readonly Action<string> note;
    private readonly string prefix;
    /// <summary>
    /// Key is sale plus reason class. Until holds the timestamp when the window opened, and Repeats
    /// counts lines suppressed since then.
    /// </summary>
    private readonly Dictionary<(int Sale, string Reason), (long Until, int Repeats)> seen = new();

    protected SaleFailureLog(TimeProvider time, Action<string> note, string prefix)
    {
        this.time = time;
        this.note = note;
        this.prefix = prefix;
    }

    protected abstract string ReasonOf(Exception error);

    public void Failed(int saleId, Exception error)
    {
        var reason = ReasonOf(error);
        string? line = null;
        lock (seen)
        {
            var now = time.GetTimestamp();
            if (seen.TryGetValue((saleId, reason), out var entry))
            {
                // Inside the window the repeat is only counted. Once the window has elapsed, the
                // entry is replaced and its count is emitted.
                if (time.GetElapsedTime(entry.Until, now) < Window)
                {
                    seen[(saleId, reason)] = entry with { Repeats = entry.Repeats + 1 };
                    return;
                }
            }
            else if (seen.Count >= MaximumTracked)
            {
                // Only expired entries are evicted. If all 1024 are still live, the new key is
                // dropped rather than displacing an active one.
                foreach (var old in seen.Where(p => time.GetElapsedTime(p.Value.Until, now) >= Window).Select(p => p.Key).ToArray())
                    seen.Remove(old);
                if (seen.Count >= MaximumTracked) return;
            }
            seen[(saleId, reason)] = (now, 0);
            // For a new key, entry is default, so Repeats is 0 and no suffix is written.
            line = Line(prefix, saleId, reason, entry.Repeats);
        }
        // The line is emitted outside the lock, and sink failures are swallowed so that logging
        // never fails the download path.
        try { note(line); } catch { }
    }

    protected static string Line(string prefix, int saleId, string reason, int repeats) =>
        string.Create(CultureInfo.InvariantCulture, $"{prefix}:{reason}:sale-{saleId}{(repeats > 0 ? $":repeats-{repeats}" : "")}");

    /// <summary>
    /// Any status outside 400–599, or a null status, collapses to "http-other" to keep cardinality
    /// low.
    /// </summary>
    protected static string StatusClass(int? status) => status switch
    {
        >= 400 and <= 499 => "http-4xx",
        >= 500 and <= 599 => "http-5xx",
        _ => "http-other",
    };
}
