/*
 * Compares an incrementally composed serving snapshot against a full build and throws
 * InvalidOperationException on the first difference. RequireEqual checks the upgrade flag, both
 * epoch/version maps and the manifest size first, then checks each full-build entry field by field
 * through the entry overload of Same.
 */
using System.Collections.Immutable;
using BelvoVio.Venue.Serving;

namespace BelvoVio.Venue.Storage;

/// <summary>Verifies that an incrementally composed serving authority is
/// entry-for-entry identical (same members, audiences, epochs and binding)
/// to a full manifest build; any divergence is surfaced rather than silently
/// compensated away.</summary>
internal static class ManifestCheck
{
    internal static void RequireEqual(ServingAuthoritySnapshot full, ServingAuthoritySnapshot incremental)
    {
        if (full.UpgradeRequired != incremental.UpgradeRequired
            || !Same(full.ManifestSaleEpochs, incremental.ManifestSaleEpochs)
            || !Same(full.ManifestSyncVersions, incremental.ManifestSyncVersions)
            || full.Manifest.Count != incremental.Manifest.Count)
            throw new InvalidOperationException("incremental compose diverged (sales)");
        // The counts already matched, so finding every full-build key in the incremental manifest
        // also proves it has no extra keys.
        foreach (var (identity, entry) in full.Manifest)
        {
            if (!incremental.Manifest.TryGetValue(identity, out var other) || !Same(entry, other))
                throw new InvalidOperationException("incremental compose diverged at " + identity);
        }
    }

    /// <summary>
    /// Member and audience lists must match in order, so the same members listed in a different
    /// order count as a divergence. Acl is compared only by presence, not by content.
    /// </summary>
    internal static bool Same(ServingManifestEntry x, ServingManifestEntry y) =>
        x.Metadata == y.Metadata
        && x.HeldAndVerified == y.HeldAndVerified
        && x.ApprovedOrPublished == y.ApprovedOrPublished
        && x.AudienceKind == y.AudienceKind
        && x.MemberIds.SequenceEqual(y.MemberIds)
        && x.RequiredAudiences.SequenceEqual(y.RequiredAudiences)
        && x.BindingSaleEpoch == y.BindingSaleEpoch
        && x.SyncVersion == y.SyncVersion
        && (x.Acl is null) == (y.Acl is null);

    /// <summary>
    /// A null map counts as empty, so null and an empty map compare equal because both have count 0
    /// and All over no pairs is true.
    /// </summary>
    private static bool Same<TValue>(ImmutableDictionary<int, TValue> x, ImmutableDictionary<int, TValue> y) =>
        (x ?? ImmutableDictionary<int, TValue>.Empty).Count
            == (y ?? ImmutableDictionary<int, TValue>.Empty).Count
        && (x ?? ImmutableDictionary<int, TValue>.Empty).All(p => y is not null
            && y.TryGetValue(p.Key, out var other)
            && EqualityComparer<TValue>.Default.Equals(other, p.Value));
}
