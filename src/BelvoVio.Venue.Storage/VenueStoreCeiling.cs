using BelvoVio.Venue.Sync;

namespace BelvoVio.Venue.Storage;

/// <summary>One sale's manifest rows held in memory: live entries and the snapshot baseline, with their estimated bytes.</summary>
internal readonly record struct SaleFootprint(long Entries, long EntryBytes, long BaselineEntries, long BaselineBytes)
{
    internal long Bytes => EntryBytes + BaselineBytes;

    internal static SaleFootprint Of(SyncState sale) => new(
        sale.Entries.Count, sale.Entries.Values.Sum(VenueStoreCeiling.Estimate),
        sale.SnapshotBaseline.Count, sale.SnapshotBaseline.Values.Sum(VenueStoreCeiling.Estimate));
}

/// <summary>The metadata ceiling: every committed sale's manifest stays in memory, so all sales together
/// may hold at most MaximumBytes of estimated rows. Over the ceiling a sale may still grow up to its
/// even share of it, and a sale that does not grow is never refused.</summary>
public sealed record VenueStoreCeiling(long MaximumBytes)
{
    /// <summary>A quarter of the memory this process may use.</summary>
    public static VenueStoreCeiling ForThisMachine() => new(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 4);

    public void Validate()
    {
        if (MaximumBytes <= 0) throw new ArgumentOutOfRangeException(nameof(MaximumBytes), "store ceiling must be positive");
    }

    /// <summary>Null admits the sale's next footprint; otherwise the reason it is refused.</summary>
    internal string? Refusal(int saleId, SaleFootprint current, SaleFootprint next, IReadOnlyDictionary<int, SaleFootprint> all, int projectedSales)
    {
        if (next.Bytes <= current.Bytes) return null;
        var total = all.Values.Sum(value => value.Bytes) - current.Bytes + next.Bytes;
        var share = MaximumBytes / Math.Max(1, projectedSales);
        if (total <= MaximumBytes || next.Bytes <= share) return null;
        return $"sale {saleId}: metadata {next.Bytes >> 20} MiB over its share {share >> 20} MiB of {MaximumBytes >> 20} MiB";
    }

    /// <summary>Estimated managed bytes of one manifest row.</summary>
    internal static long Estimate(ManifestEntry entry)
    {
        var representation = entry.Representation;
        var resource = entry.Resource;
        var audience = entry.Audience;
        long chars = Chars(representation.Version) + Chars(representation.Mime) + Chars(representation.LocalETag) + Chars(representation.CloudETag)
            + Chars(resource.Class) + Chars(resource.Context) + Chars(resource.Kind) + Chars(resource.Rendition) + Chars(entry.ItemRevision) + Chars(audience.Kind);
        if (!audience.RequiredAudiences.IsDefault) foreach (var required in audience.RequiredAudiences) chars += Chars(required) + 8;
        var members = audience.MemberIds.IsDefault ? 0 : audience.MemberIds.Length;
        // Five record objects with their headers and fields, plus string contents and member ids.
        return 320 + 2 * chars + 4L * members;
    }

    private static long Chars(string? value) => value is null ? 0 : 24 + value.Length;
}
