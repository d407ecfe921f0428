/*
 * Value-equality records identifying a venue server's sync scope and a feed binding; SyncVersion
 * defaults to 1.
 */
namespace BelvoVio.Venue.Sync;

public sealed record SyncScope(Guid VenueId, Guid VenueServerId, int SaleId,
    Guid CredentialRevision, Guid AssignmentRevision, int SyncVersion = 1);

public sealed record Binding(int V, Guid VenueId, Guid VenueServerId, int SaleId, Guid CredentialRevision,
    Guid AssignmentRevision, Guid Generation, string HighWatermark, string SaleEpoch);
