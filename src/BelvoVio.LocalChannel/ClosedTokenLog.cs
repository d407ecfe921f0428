using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BelvoVio.LocalChannel;

/// <summary>Test- and pre-open ordinal log (spec 13). Arbitrary-token
/// retention would become an unbounded diagnostic sink, so only
/// ClosedToken-shaped text persists, with consecutive repeats coalesced.</summary>
public sealed class ClosedTokenLog(Func<DateTime, string> fileFor, int maxLines, Func<DateTime>? utcNow = null) : IClosedTrace
{
    /// <summary>
    /// One lock guards file, lines and both dictionaries, so Record and Flush never interleave a
    /// count with a write.
    /// </summary>
    private readonly object gate = new();
    private readonly Func<DateTime> now = utcNow ?? (() => DateTime.UtcNow);
    private string? file;
    /// <summary>
    /// -1 means the current file has not been counted yet; Write counts it lazily on first use.
    /// </summary>
    private int lines = -1;
    private readonly Dictionary<string, string> lastByClass = new(StringComparer.Ordinal);
    private readonly SortedDictionary<string, int> repeats = new(StringComparer.Ordinal);

    public void Record(string token, Guid? attempt = default) => RecordAt(now(), token, attempt);

    public void RecordAt(DateTime utc, string token, Guid? attempt = default)
    {
        var durable = ClosedToken.Of(token);
        try
        {
            lock (gate)
            {
                var path = fileFor(utc);
                // Counts still pending for the previous file are written there before it is left.
                if (!string.Equals(path, file, StringComparison.Ordinal))
                { if (file is not null && repeats.Count > 0) Write(file, utc, Counted()); file = path; lines = -1; lastByClass.Clear(); repeats.Clear(); }
                var klass = Class(durable);
                // Only an exact repeat of the last durable text in the same class is folded into a
                // count; a different value in that class is written and becomes the new last
                // value.
                if (lastByClass.TryGetValue(klass, out var previous) && previous == durable)
                {
                    repeats[klass] = repeats.TryGetValue(klass, out var count) ? count + 1 : 1;
                    return;
                }
                // Pending repeat counts go first so each count lands before the record that broke
                // the run; for example three further repeats of "net" write "net:repeated:3" ahead
                // of the new line.
                var pending = Counted();
                pending.Add((attempt, durable));
                // On a failed write the counts stay pending and the last value is left unchanged,
                // so the next Record retries them.
                if (!Write(path, utc, pending)) return;
                repeats.Clear();
                lastByClass[klass] = durable;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    public void Flush()
    {
        try
        {
            lock (gate)
            {
                // No destination yet (no token has tried it): leave the repeat
                // count pending until a Record gives the count a file home.
                if (file is null || repeats.Count == 0) return;
                if (Write(file, now(), Counted())) repeats.Clear();
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    // The class key for coalescing (spec 13): the text before the first colon,
    // except for the app/control/helper/updater markers, which keep their
    // second field and so stay distinct classes per value.
    internal static string Class(string token)
    {
        var colon = token.IndexOf(':');
        // Without a colon the whole token is its own class.
        if (colon < 0) return token;
        var prefix = token[..colon];
        if (prefix is not ("app" or "control" or "helper" or "updater")) return token[..colon];
        var second = token.IndexOf(':', colon + 1);
        // Keeps the marker and its second field, so "app:a:x" and "app:b:x" fold separately; with
        // no second colon the whole token is the class.
        return second < 0 ? token : token[..second];
    }

    private List<(Guid? attempt, string record)> Counted() =>
        repeats.Select(r => (default(Guid?), r.Key + ":repeated:" + r.Value.ToString(CultureInfo.InvariantCulture))).ToList();

    private bool Write(string path, DateTime at, List<(Guid? attempt, string record)> items)
    {
        // A count failure returns false so callers keep their pending state; the line count is
        // cached after the first success.
        if (lines < 0 && (lines = CountLines(path)) < 0) return false;
        var text = new StringBuilder();
        var wrote = 0;
        foreach (var (attempt, record) in items)
        {
            // Items past the cap are dropped silently; the line that reaches maxLines is written
            // as "capped" in place of its record, so the file never exceeds maxLines lines.
            if (lines + wrote >= maxLines) break;
            wrote++;  // the capped marker names the cap's crossing, record or not
            text.Append(at.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)).Append(' ')
                .Append(attempt?.ToString("N") ?? "-").Append(' ')
                .Append(lines + wrote == maxLines ? "capped" : record).Append('\n');
        }
        // Nothing to write, or the cap was already reached: reported as success so callers clear
        // their counts.
        if (wrote == 0) return true;
        try
        {
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read);
            var bytes = Encoding.UTF8.GetBytes(text.ToString());
            stream.Write(bytes);
            // Flush(true), not a bare Flush(): power loss must not lose an
            // acknowledged record.
            stream.Flush(true);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return false; }
        // Advanced only after a durable write, so a failed append is counted again on the next
        // try.
        lines += wrote;
        return true;
    }

    // A missing file is zero lines, it is the destination for today's first
    // diagnostic; only a real failure returns -1.
    private static int CountLines(string path)
    {
        try
        {
            if (!File.Exists(path)) return 0;
            var counted = 0;
            // Lines are counted as newline bytes, matching the '\n' terminator Write appends to
            // every entry.
            foreach (var value in File.ReadAllBytes(path)) if (value == (byte)'\n') counted++;
            return counted;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return -1; }
    }
}
