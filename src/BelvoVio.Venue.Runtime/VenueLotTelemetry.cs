/*
 * Turns committed sync entries into per-lot progress reports and serializes them as a checked JSON
 * telemetry body. Measure groups entries by lot into a 3×4 count table per lot, and Bucket turns
 * each table row into a VenueProgress. Build writes the reports with camelCase names and returns
 * null if the body is too large. Otherwise it passes its own output through Validate, which
 * refuses any mismatch in sale, revision, lot order, sequence or field set.
 */
using System.Collections.Immutable;
using System.Text.Json;
using BelvoVio.Venue.Storage;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Venue.Runtime;

/// <summary>One lot's progress. The <c>Other</c> bucket is present only for a sync version 3 scope.</summary>
internal sealed record VenueLotReport(int HorseId, VenueProgress Xray, VenueProgress Scope, VenueProgress? Other = null);

internal static class VenueLotTelemetry
{
    internal const string Path = "/api/venue-telemetry/lots";
    internal const int MaximumBodyBytes = 49152, MaximumLots = 200;
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Row kind holds column 0 for every counted entry, 1 for held ones, 2 for those neither held
    /// nor failing, and 3 for failing ones.
    /// </summary>
    internal static VenueProgress Bucket(int[,] c, int kind) => new(c[kind, 0], c[kind, 1], c[kind, 2], c[kind, 3]);

    internal static byte[]? Build(long sequence, int saleId, Guid assignmentRevision, IReadOnlyList<VenueLotReport> lots)
    {
        if (lots.Count is < 1 or > MaximumLots) throw new VenueRuntimeRefusal();
        // All lots must agree on the Other bucket: one lot with it and one without is refused,
        // because Validate expects a single field set.
        bool other = lots[0].Other is not null;
        if (lots.Any(l => (l.Other is not null) != other)) throw new VenueRuntimeRefusal();
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            saleId,
            assignmentRevision,
            lots = lots.Select(l => l.Other is { } third
                ? (object)new { l.HorseId, sequence, l.Xray, l.Scope, other = third }
                : new { l.HorseId, sequence, l.Xray, l.Scope }).ToArray()
        }, Json);
        // An oversized body gives null instead of a refusal.
        if (body.Length > MaximumBodyBytes) return null;
        // Checks the produced bytes against the inputs before they are returned.
        Validate(body, sequence, saleId, assignmentRevision, lots.Select(l => l.HorseId).ToArray(), other);
        return body;
    }

    internal static void Validate(byte[] body, long sequence, int saleId, Guid assignmentRevision,
        IReadOnlyList<int> horseIds, bool other, Func<Exception>? refusal = null)
    {
        Func<Exception> refuse = refusal ?? VenueRuntimeRefusal.Create;
        long Number(JsonElement value, long min, long max)
        {
            long number = value.GetInt64();
            if (number < min || number > max) throw refuse();
            return number;
        }
        if (body.Length > MaximumBodyBytes || sequence <= 0 || saleId <= 0 || assignmentRevision == Guid.Empty
            || horseIds.Count is < 1 or > MaximumLots || horseIds.Distinct().Count() != horseIds.Count) throw refuse();
        using var document = JsonDocument.Parse(body, new() { MaxDepth = 4 });
        var root = document.RootElement;
        VenueWire.NoDuplicates(root, refuse);
        VenueWire.Fields(root, refuse, "saleId", "assignmentRevision", "lots");
        if (Number(root.GetProperty("saleId"), 1, int.MaxValue) != saleId
            || root.GetProperty("assignmentRevision").GetString() != assignmentRevision.ToString("D")) throw refuse();
        var lots = root.GetProperty("lots");
        if (lots.ValueKind != JsonValueKind.Array || lots.GetArrayLength() != horseIds.Count) throw refuse();
        int n = 0;
        foreach (var lot in lots.EnumerateArray())
        {
            if (other) VenueWire.Fields(lot, refuse, "horseId", "sequence", "xray", "scope", "other");
            else VenueWire.Fields(lot, refuse, "horseId", "sequence", "xray", "scope");
            // Lots must appear in the same order as horseIds, because n advances once per array
            // element.
            if (Number(lot.GetProperty("horseId"), 1, int.MaxValue) != horseIds[n++]
                || Number(lot.GetProperty("sequence"), 1, long.MaxValue) != sequence) throw refuse();
            foreach (var kind in other ? new[] { "xray", "scope", "other" } : new[] { "xray", "scope" }) VenueSaleTelemetry.Progress(lot.GetProperty(kind), refuse);
        }
    }

    internal static ImmutableArray<VenueLotReport> Measure(SyncScope scope, CommittedSaleObservation observed,
        IReadOnlySet<Guid> failing)
    {
        var sync = observed.Sync;
        // Other entries are counted only for sync version 3 or later.
        bool other = scope.SyncVersion >= 3;
        var counted = new SortedDictionary<int, int[,]>();
        foreach (var entry in sync.Entries.Values)
        {
            if (entry.LotId is not { } lot) continue;
            // The table is created before the bucket check, so a lot whose entries all lack a
            // bucket still reports zeros.
            if (!counted.TryGetValue(lot, out var table)) counted[lot] = table = new int[3, 4];
            if (VenueSyncProgress.Bucket(entry) is not { } bucket || (bucket == VenueBucket.Other && !other)) continue;
            int kind = (int)bucket;
            var id = entry.Representation.RepresentationId;
            table[kind, 0]++;
            // Held takes precedence: a held entry that is also failing counts in column 1, not
            // column 3.
            if (sync.Held.Contains(id)) table[kind, 1]++;
            else table[kind, failing.Contains(id) ? 3 : 2]++;
        }
        // SortedDictionary yields lots in ascending lot id order.
        return [.. counted.Select(p => new VenueLotReport(p.Key, Bucket(p.Value, 0), Bucket(p.Value, 1), other ? Bucket(p.Value, 2) : null))];
    }
}
