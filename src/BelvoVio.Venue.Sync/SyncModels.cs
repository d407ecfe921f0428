/*
 * Immutable records hold a sync session's state, one page of changes, a download grant and a
 * removal fence, along with static predicates that compare a stored binding against a scope and
 * one manifest entry against another. Reassigned builds on SameSale: it also needs a matching sync
 * version and a different assignment revision.
 */
using System;
using System.Collections.Immutable;
using BelvoVio.Venue.Serving;

namespace BelvoVio.Venue.Sync;

/// <summary>
/// Every collection is immutable, so an update means building a new record, for example with a
/// with-expression. The version fields default to null and UpgradeRequired to false when they are
/// left out.
/// </summary>
public sealed record SyncState(
    long Revision, Binding Binding, SyncPhase Phase,
    long AppliedThrough, long? CompleteThrough, string Cursor,
    ImmutableDictionary<Guid, ManifestEntry> Entries,
    ImmutableHashSet<Guid> Held,
    ImmutableHashSet<Guid> RetiredGenerations,
    ImmutableHashSet<string> SeenCursors,
    ImmutableDictionary<Guid, long> ItemRevisions,
    ImmutableDictionary<Guid, ManifestEntry> SnapshotBaseline,
    string CompletedCheckpoint,
    int? CursorVersion = null, int? CheckpointVersion = null,
    bool UpgradeRequired = false);

/// <summary>
/// CompleteThrough is a string here, while SyncState holds it as a nullable long.
/// </summary>
public sealed record ChangePage(Binding Binding, ImmutableArray<Change> Changes,
                                string NextCursor, string CompleteThrough);

public sealed record DownloadAuthorization(
    System.Guid RepresentationId, string Version, long Length, string Mime,
    string CloudETag, System.Uri DownloadUrl, long ExpiresAt);

public sealed record RemovalFence(bool EntireSale, ImmutableArray<System.Guid> Representations);

/// <summary>
/// Each predicate is a pure comparison of fields. SameBytes is symmetric, and Reassigned is false
/// whenever SameSale is false.
/// </summary>
public static class SyncBindings
{
    /// Same venue, venue server, sale and credential lineage.
    public static bool SameSale(Binding b, SyncScope s) =>
        b.VenueId == s.VenueId && b.VenueServerId == s.VenueServerId
        && b.SaleId == s.SaleId && b.CredentialRevision == s.CredentialRevision;

    /// Same sync version and sale, but the assignment revision changed.
    public static bool Reassigned(Binding b, SyncScope s) =>
        b.V == s.SyncVersion && SameSale(b, s)
        && b.AssignmentRevision != s.AssignmentRevision;

    /// Byte continuity: representation identity, version, length, mime,
    /// sale and context must all match. A version change never counts as same bytes.
    public static bool SameBytes(ManifestEntry a, ManifestEntry b) =>
        a.Representation.RepresentationId == b.Representation.RepresentationId
        && a.Representation.Version == b.Representation.Version
        && a.Representation.Length == b.Representation.Length
        && a.Representation.Mime == b.Representation.Mime
        && a.Resource.SaleId == b.Resource.SaleId
        && a.Resource.Context == b.Resource.Context;
}
