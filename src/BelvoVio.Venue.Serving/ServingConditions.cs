/*
 * Evaluates HTTP conditional headers against a resource's entity tag and byte length. Select
 * parses a single Range header and applies If-Range only on exact etag equality. It returns the
 * start and count to send, flagged partial or unsatisfiable, or the whole body when the header is
 * ignored. NotModified tests a comma-separated entity-tag list.
 */
using System.Numerics;
using System.Text.RegularExpressions;

namespace BelvoVio.Venue.Serving;

internal readonly record struct SelectedRange(
    long Start,
    long Count,
    bool Partial,
    bool Unsatisfiable);

internal static class ServingConditions
{
    /// <summary>
    /// Accepts exactly one range with no leading zeros, so multi-range or malformed headers fall
    /// back to the full body.
    /// </summary>
    private static readonly Regex Range =
        new(
            "\\Abytes=(0|[1-9][0-9]*)?-(0|[1-9][0-9]*)?\\z",
            RegexOptions.CultureInvariant);

    private static readonly Regex EtagList =
        new(
            "\\A[ \\t]*(?:W/)?\"[\\x21\\x23-\\x7e]*\"" +
            "(?:[ \\t]*,[ \\t]*(?:W/)?\"[\\x21\\x23-\\x7e]*\")*" +
            "[ \\t]*\\z",
            RegexOptions.CultureInvariant);

    private static readonly Regex Etag =
        new("(?:W/)?\"[\\x21\\x23-\\x7e]*\"", RegexOptions.CultureInvariant);

    internal static SelectedRange Select(
        string? header,
        string? ifRange,
        string etag,
        long length)
    {
        var ignored = new SelectedRange(0, length, false, false);
        if (header is null || header.Length > 512)
            return ignored;
        var match = Range.Match(header);
        // A bare "bytes=-" with neither number is ignored.
        if (!match.Success || !match.Groups[1].Success && !match.Groups[2].Success)
            return ignored;
        var fromStart = match.Groups[1].Success;
        // Parsing as BigInteger keeps huge numbers from overflowing a long, and a huge start then
        // falls into the unsatisfiable case.
        var firstValue = fromStart ? BigInteger.Parse(match.Groups[1].Value) : BigInteger.Zero;
        var lastValue = match.Groups[2].Success
            ? BigInteger.Parse(match.Groups[2].Value)
            : new BigInteger(length - 1);
        if (fromStart && match.Groups[2].Success && firstValue > lastValue)
            return ignored;
        if (ifRange is not null && ifRange != etag)
            return ignored;
        // An empty resource or the suffix "bytes=-0" selects nothing.
        if (length == 0 || (fromStart ? firstValue >= length : lastValue == 0))
            return new SelectedRange(0, 0, false, true);
        if (!fromStart)
        {
            // With length 100, "bytes=-30" gives start 70 and count 30, while "bytes=-500" clamps
            // to start 0 and count 100.
            var suffix = BigInteger.Min(lastValue, length);
            return new SelectedRange(
                (long)BigInteger.Max(BigInteger.Zero, length - suffix),
                (long)suffix,
                true,
                false);
        }
        // With length 100, "bytes=10-" takes last as 99 and gives start 10 and count 90, and an
        // end past the length is clamped.
        var end = BigInteger.Min(lastValue, length - 1);
        return new SelectedRange(
            (long)firstValue,
            (long)(end - firstValue + BigInteger.One),
            true,
            false);
    }

    internal static bool NotModified(string? header, string etag)
    {
        if (header is null || header.Length > 4096)
            return false;
        if (header == "*")
            return true;
        // The whole header must parse as a list, or nothing matches.
        if (!EtagList.IsMatch(header))
            return false;
        return Etag
            .Matches(header)
            .Any(part =>
            {
                // Candidates are compared weakly by dropping W/, then matched by exact string.
                var value = part.Value.StartsWith("W/", StringComparison.Ordinal)
                    ? part.Value[2..]
                    : part.Value;
                return value == etag;
            });
    }
}
