using System.Collections.Immutable;
using BelvoVio.Venue.Serving;

namespace BelvoVio.Venue.Sync;

/// <summary>One concrete representation of a resource (Sync §Resource identity / Representation).
/// Identity is independent of the per-site ETag (§ETag), so a transcoded variant of the same
/// <c>RepresentationId</c> on two sites converges on one identity. <c>LocalETag</c> / <c>CloudETag</c> may be absent.</summary>
public sealed record Representation(
    Guid RepresentationId,
    string Version,
    long Length,
    string Mime,
    string? LocalETag,
    string? CloudETag);

/// <summary>A resource identity (Sync §Resource identity): media by its full reference, revision by
/// run/source/shape, field catalogue and taxonomy tree site-wide, audience membership as its own class.</summary>
public sealed record Resource(
    string Class,      // "Media" | "Revision" | "FieldCatalogue" | "TaxonomyTree" | "AudienceMembership"
    int SaleId,
    int SourceId,
    string? Context,
    string? Kind,
    string? Rendition);

/// <summary>The resource-permission set for one resource: its required audiences (empty =
/// anonymous-eligible) and the audience identities it contains (non-empty only for a custom kind).</summary>
public sealed record Audience(
    string Kind,                              // "anonymous" | "membership" | "custom"
    ImmutableArray<int> MemberIds,
    ImmutableArray<string> RequiredAudiences);

/// <summary>One live manifest row: a representation serving one resource — optionally a per-lot
/// derivative (D2) bound to a lot revision, with its full reference and resource-permission set.</summary>
public sealed record ManifestEntry(
    Representation Representation,
    Resource Resource,
    int? LotId,                  // null for a site-wide policy/vocabulary resource
    string? ItemRevision,        // null for policy/vocabulary
    Audience Audience);

/// <summary>One entry of the monotonic per-site change log (Sync §Change Feed / C-13).</summary>
public sealed record Change(
    string Sequence,              // monotonic, zero-padded so text order is numeric order
    string Kind,                  // "add" | "resource" | "permission"
    ManifestEntry Entry,          // the affected entry; for permission the new shape, for remove its last shape
    Guid? RepresentationId,       // the representation whose resource/permission changed; null for add
    string ItemRevision);

/// <summary>One manifest page: one replica's complete declared serving truth for one site (Sync C-3).</summary>
public sealed record ManifestPage(
    Binding Binding,
    ImmutableArray<ManifestEntry> Entries,
    string? NextCursor);   // the sequence the consumer replays from next; absent on the final page
