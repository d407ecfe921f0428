/*
 * Reads authority feed pages and turns strict JSON wire bodies into immutable page records,
 * refusing any body that differs from the expected shape. A feed implements the three-argument
 * read, and the coverage overload forwards to it only when no coverage is asked for. Parse checks
 * size and nesting, requires an exact field set for snapshot or incremental mode, then builds the
 * binding, sale epochs, items, cursor and completion mark in that order. Every failure leaves
 * Parse as a SyncRefusedException.
 */
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BelvoVio.Venue.Serving;

namespace BelvoVio.Venue.Sync;

/// <summary>
/// The feed contract through which authority pages are read.
/// </summary>
public interface IAuthorityFeed
{
    ValueTask<SyncFeedResult> ReadPageAsync(
        SyncScope scope, bool snapshot, string? cursor, CancellationToken cancellation);

    /// <summary>
    /// The coverage overload. A feed which does not carry the coverage
    /// refuses rather than serving a page derived for other machines.
    /// </summary>
    ValueTask<SyncFeedResult> ReadPageAsync(
        SyncScope scope, bool snapshot, string? cursor, string? coverage,
        CancellationToken cancellation)
    {
        // A null coverage falls back to the plain read, while any non-null coverage returns
        // SyncFeedUnavailable without calling the plain read.
        return coverage is null
            ? ReadPageAsync(scope, snapshot, cursor, cancellation)
            : new ValueTask<SyncFeedResult>(new SyncFeedUnavailable());
    }
}

public sealed record AuthorityFeedBinding(
    string Deployment,
    Guid VenueId,
    Guid ServerId,
    Guid CredentialRevision,
    Guid Generation,
    long HighWatermark);

/// <summary>
/// Each item uses only the fields of its kind and leaves the rest at zero, Guid.Empty or null;
/// Sequence is set only on incremental pages.
/// </summary>
public sealed record AuthorityFeedItem(
    string Kind,
    Guid Sid,
    long RetainUntil,
    int MemberId,
    long MemberEpoch,
    string? Kid,
    long? Sequence);

/// <summary>
/// After Parse, CompleteThrough is non-null exactly when Cursor is null, and it then equals
/// Binding.HighWatermark.
/// </summary>
public sealed record AuthorityFeedPage(
    AuthorityFeedBinding Binding,
    long AuthorityTime,
    ImmutableDictionary<int, long> SaleEpochs,
    ImmutableArray<AuthorityFeedItem> Items,
    string? Cursor,
    long? CompleteThrough);

/// <summary>
/// Strict parsing for feed wire bodies. Duplicate JSON names fail closed.
/// </summary>
public static class AuthorityFeedWire
{
    private static SyncRefusedException Refuse()
    {
        return new SyncRefusedException();
    }
    /// <summary>
    /// The object's names must match the field list exactly: same count, no duplicates, none
    /// outside the list; together these also force every listed field to be present. For example,
    /// with fields {a, b}, the body {"a":1,"a":2} passes the count check but fails the Distinct
    /// check.
    /// </summary>
    private static void Shape(JsonElement row, params string[] fields)
    {
        if (row.ValueKind != JsonValueKind.Object)
        {
            throw Refuse();
        }

        var names = row.EnumerateObject().Select(p => p.Name).ToArray();
        if (names.Length != fields.Length || names.Distinct().Count() != names.Length ||
            names.Except(fields).Any())
        {
            throw Refuse();
        }
    }
    private static string Text(JsonElement row)
    {
        if (row.ValueKind != JsonValueKind.String)
        {
            throw Refuse();
        }

        return row.GetString()!;
    }
    private static long Number(JsonElement row, long max = 9007199254740)
    {
        // The raw-text regex admits only plain non-negative integer literals, so "-0", "1.0",
        // "1e3" and "01" are refused even though TryGetInt64 might accept some of them.
        if (row.ValueKind != JsonValueKind.Number ||
            !Regex.IsMatch(row.GetRawText(), @"\A(?:0|[1-9][0-9]*)\z") ||
            !row.TryGetInt64(out var value) || value < 0 || value > max)
        {
            throw Refuse();
        }

        return value;
    }
    private static long Epoch(JsonElement row)
    {
        // Epochs travel as decimal strings of at most 19 digits, and TryParse refuses any that
        // exceed long.MaxValue. For example, "9999999999999999999" passes the regex but overflows,
        // so it is refused.
        if (!Regex.IsMatch(Text(row), @"\A(?:0|[1-9][0-9]{0,18})\z") ||
            !long.TryParse(Text(row), NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        {
            throw Refuse();
        }

        return value;
    }
    private static Guid Id(JsonElement row)
    {
        // TryParseExact "D" accepts uppercase hex, but ToString("D") writes lowercase, so the
        // round-trip comparison admits only the canonical lowercase form.
        if (!Guid.TryParseExact(Text(row), "D", out var value) || value == Guid.Empty ||
            value.ToString("D") != Text(row))
        {
            throw Refuse();
        }

        return value;
    }
    private static int Positive(JsonElement row)
    {
        // Bounding by int.MaxValue keeps the later cast lossless; zero is then refused separately.
        var value = Number(row, int.MaxValue);
        if (value <= 0)
        {
            throw Refuse();
        }

        return (int)value;
    }
    private static JsonElement[] Array(JsonElement row, int max)
    {
        // The length is checked before the elements are copied out, so an oversized array is
        // refused without being materialized.
        if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() > max)
        {
            throw Refuse();
        }

        return row.EnumerateArray().ToArray();
    }

    public static bool Opaque(string? value)
    {
        // U+0021-U+007E is the exhaustive cursor alphabet.
        return value is { Length: > 0 and <= 2048 } &&
               value.All(c => c is >= '!' and <= '~');
    }

    public static AuthorityFeedPage Parse(ReadOnlyMemory<byte> body, bool snapshot)
    {
        try
        {
            // The size limit applies before any parsing, and MaxDepth 8 bounds nesting during the
            // parse.
            if (body.Length > 1048576) // reference bound: 1 MiB
            {
                throw Refuse();
            }

            using var doc = JsonDocument.Parse(
                body, new JsonDocumentOptions { MaxDepth = 8 });
            var root = doc.RootElement;
            // The ten common fields are always required; snapshot pages add memberEpochDefault and
            // items, while incremental pages add changes and completeThrough.
            var fields = new[]
            {
                "v", "deployment", "venueId", "venueServerId", "credentialRevision",
                "generation", "highWatermark", "authorityTime", "saleEpochs", "nextCursor"
            }.Concat(snapshot
                ? new[] { "memberEpochDefault", "items" }
                : new[] { "changes", "completeThrough" }).ToArray();
            Shape(root, fields);

            // The version must be exactly 1, and a snapshot's memberEpochDefault must be the
            // string "0".
            if (Number(root.GetProperty("v"), 1) != 1 ||
                (snapshot && Text(root.GetProperty("memberEpochDefault")) != "0"))
            {
                throw Refuse();
            }
            var deployment = Text(root.GetProperty("deployment"));
            if (!Regex.IsMatch(deployment, @"\A[a-z0-9-]{1,32}\z"))
            {
                throw Refuse();
            }

            var binding = new AuthorityFeedBinding(
                deployment,
                Id(root.GetProperty("venueId")),
                Id(root.GetProperty("venueServerId")),
                Id(root.GetProperty("credentialRevision")),
                Id(root.GetProperty("generation")),
                Epoch(root.GetProperty("highWatermark")));

            var epochs = ImmutableDictionary.CreateBuilder<int, long>();
            var previous = 0;
            foreach (var row in Array(root.GetProperty("saleEpochs"), 100000))
            {
                Shape(row, "saleId", "saleEpoch");
                var id = Positive(row.GetProperty("saleId"));
                // Sale ids must strictly ascend from above zero, which refuses both duplicates and
                // disorder before Add could throw on a duplicate key.
                if (id <= previous)
                {
                    throw Refuse();
                }
                previous = id;
                epochs.Add(id, Epoch(row.GetProperty("saleEpoch")));
            }

            var items = ImmutableArray.CreateBuilder<AuthorityFeedItem>();
            foreach (var row in Array(root.GetProperty(snapshot ? "items" : "changes"), 256))
            {
                // The kind is read before Shape because it decides which fields the row may carry;
                // an unknown kind is refused.
                var name = Text(row.GetProperty("kind"));
                var kindFields = name switch
                {
                    "session-revoked" => new[] { "sid", "retainUntil" },
                    "member-epoch" => new[] { "memberId", "memberEpoch" },
                    "kid-revoked" => new[] { "kid" },
                    _ => throw Refuse()
                };
                // Incremental items must also carry a sequence, while snapshot items must not.
                Shape(row, new[] { "kind" }.Concat(kindFields).Concat(snapshot
                    ? System.Array.Empty<string>()
                    : new[] { "sequence" }).ToArray());
                var sequence = snapshot ? (long?)null : Epoch(row.GetProperty("sequence"));
                var item = name switch
                {
                    "session-revoked" => new AuthorityFeedItem(
                        name,
                        Id(row.GetProperty("sid")),
                        Number(row.GetProperty("retainUntil")),
                        0, 0, null, sequence),
                    "member-epoch" => new AuthorityFeedItem(
                        name,
                        Guid.Empty, 0,
                        Positive(row.GetProperty("memberId")),
                        Epoch(row.GetProperty("memberEpoch")), null, sequence),
                    _ => new AuthorityFeedItem(
                        name,
                        Guid.Empty, 0, 0, 0, Text(row.GetProperty("kid")), sequence)
                };
                // A member epoch below 1, or a kid outside the 1-64 character token alphabet, is
                // refused after the item is built.
                if ((name == "member-epoch" &&
                     item.MemberEpoch < 1) ||
                    (name == "kid-revoked" &&
                     !Regex.IsMatch(item.Kid!, @"\A[A-Za-z0-9_-]{1,64}\z")))
                {
                    throw Refuse();
                }
                items.Add(item);
            }

            // Shape has already ensured nextCursor is present; it must be JSON null or a string
            // that passes Opaque.
            var cursor = root.GetProperty("nextCursor").ValueKind == JsonValueKind.Null
                ? null : Text(root.GetProperty("nextCursor"));
            if (cursor is not null && !Opaque(cursor))
            {
                throw Refuse();
            }

            // Snapshot completion is derived by the client from the final
            // page; incremental pages carry an event watermark instead.
            var complete = snapshot
                ? (cursor is null ? (long?)binding.HighWatermark : null)
                : (root.GetProperty("completeThrough").ValueKind == JsonValueKind.Null
                    ? null : (long?)Epoch(root.GetProperty("completeThrough")));
            // A page with a cursor must have no completion mark, and a final page must complete
            // exactly at highWatermark. For example, an incremental page with nextCursor "abc" and
            // completeThrough "5" is refused, as is a final page whose completeThrough differs
            // from highWatermark.
            if ((cursor is null) != (complete is not null) ||
                (complete is not null && complete != binding.HighWatermark))
            {
                throw Refuse();
            }

            return new AuthorityFeedPage(
                binding, Number(root.GetProperty("authorityTime")),
                epochs.ToImmutable(), items.ToImmutable(), cursor, complete);
        }
        catch
        {
            // Any exception is rethrown as a fresh SyncRefusedException, whether it is a
            // JsonException from malformed input, a lookup failure from GetProperty on a missing
            // field or non-object row, or a nested refusal, so callers see a single failure type.
            throw Refuse();
        }
    }

}
