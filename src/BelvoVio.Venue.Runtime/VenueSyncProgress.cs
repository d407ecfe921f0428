// Venue Management business view: unheld planned items of the counted kinds (X-ray pixels, scope video,
// X-ray previews and study videos) are counted as sync progress. Other kinds, such as study images,
// approved documents and catalogue items, are budgeted but not counted. "Syncing" holds while any sale is
// missing or still has an unheld counted item.
namespace BelvoVio.Venue.Runtime;

using BelvoVio.Venue.Storage;
using BelvoVio.Venue.Sync;

internal static class VenueSyncProgress
{
    /// <summary>
    /// These kinds decide syncing. Other budgeted kinds, such as study images, are ignored here
    /// even though Bucket assigns them a bucket.
    /// </summary>
    internal static readonly string[] ProgressKinds = ["xray-htj2k", "scope-video", "xray-preview", "study-video"];

    /// <summary>The storage budget bucket an installed representation is counted against (X-ray HTJ2K pixels and previews, scope video, or other study, document and catalogue resources); null when the kind is not budgeted.</summary>
    internal static VenueBucket? Bucket(ManifestEntry entry) => (entry.Resource.Context, entry.Resource.Kind) switch
    {
        ("repository", "xray-htj2k" or "xray-preview") => VenueBucket.Xray,
        ("repository", "scope-video") => VenueBucket.Scope,
        ("repository", "approved-pdf" or "study-image" or "study-video") or ("catalogue", "catalogue-video" or "catalogue-pdf") => VenueBucket.Other,
        _ => null,
    };

    /// <summary>The repository entries of one sale envelope that have the given kind.</summary>
    internal static IEnumerable<ManifestEntry> Counted(SyncState sale, string kind) => sale.Entries.Values
        .Where(e => e.Resource.Context == "repository" && e.Resource.Kind == kind);

    /// <summary>True when any observed sale is missing or still has an unheld counted item.</summary>
    internal static bool Syncing(IEnumerable<CommittedSaleObservation?> observed) => observed.Any(o =>
        o is null || ProgressKinds.Any(kind => Counted(o.Sync, kind).Any(e => !o.Sync.Held.Contains(e.Representation.RepresentationId))));

    /// <summary>As above, for the committed sales of the given scopes read from durable state.</summary>
    internal static bool Syncing(DurableVenueState state, IEnumerable<SyncScope> scopes) => Syncing(scopes.Select(state.ReadCommittedSale));

    /// <summary>As above, but also excluding each scope's refused representations: a sale whose counted items are all held or refused is finished, not syncing.</summary>
    internal static bool Syncing(DurableVenueState state, IEnumerable<SyncScope> scopes, Func<SyncScope, IReadOnlySet<Guid>> refused) => scopes.Any(scope =>
    {
        var sale = state.ReadCommittedSale(scope);
        // A missing sale keeps the view syncing, as in the overloads above.
        return sale is null || Unheld(sale, refused(scope));
    });

    /// <summary>
    /// True when some counted item is neither held nor refused. Only repository entries of the four
    /// progress kinds are considered.
    /// </summary>
    internal static bool Unheld(CommittedSaleObservation sale, IReadOnlySet<Guid> refused) => ProgressKinds.Any(kind =>
        Counted(sale.Sync, kind).Any(e => !sale.Sync.Held.Contains(e.Representation.RepresentationId) && !refused.Contains(e.Representation.RepresentationId)));
}
