/*
 * Holds an immutable snapshot of serving authority state: the server binding, sync mode, monotonic
 * watermarks, member and sale epochs, revoked sessions, compromised key ids, public keys and the
 * manifest. The later fields are optional and default to null or false. A static helper folds new
 * sale epoch floors into earlier ones so that no floor drops.
 */
using System.Collections.Immutable;

namespace BelvoVio.Venue.Serving;

public sealed record ServingAuthoritySnapshot(
    ServingServerBinding Server,
    ServingSyncMode Mode,
    long AuthorityWatermarkMonotonicMilliseconds,
    long KeysSyncedMonotonicMilliseconds,
    ImmutableDictionary<int, long> MemberEpochs,
    ImmutableDictionary<int, long> SaleEpochs,
    ImmutableHashSet<Guid> RevokedSessions,
    ImmutableHashSet<string> CompromisedKids,
    ImmutableDictionary<string, ServingPublicKey> Keys,
    ImmutableDictionary<ServingIdentity, ServingManifestEntry> Manifest,
    long? LastSyncedAtUnixSeconds = null,
    long? AuthorityTimeUnixMilliseconds = null,
    long? MemberEpochDefault = null,
    ImmutableDictionary<int, long>? ManifestSaleEpochs = null,
    ImmutableDictionary<Guid, long>? SessionRetainUntil = null,
    Guid? AuthorityGeneration = null,
    long? AuthorityHighWatermark = null,
    ImmutableDictionary<int, long>? SaleEpochFloors = null,
    ImmutableDictionary<int, int>? ManifestSyncVersions = null,
    bool UpgradeRequired = false);

public static class ServingSaleEpochFloor
{
    public static ImmutableDictionary<int, long> Merge(
        ImmutableDictionary<int, long>? previous,
        ImmutableDictionary<int, long> current)
    {
        var merged = previous ?? ImmutableDictionary<int, long>.Empty;
        foreach (var item in current)
            merged = merged.SetItem(item.Key, Math.Max(merged.GetValueOrDefault(item.Key), item.Value));

        return merged;
    }
}
