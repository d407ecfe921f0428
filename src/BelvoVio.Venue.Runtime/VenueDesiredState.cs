namespace BelvoVio.Venue.Runtime;

/// <summary>The read-only summary the server publishes through GetVenueDesiredState: armed sales plus
/// the pull cadence, SYNC profile, and download origins the server runs on.</summary>
internal sealed record VenueDesiredState(
    string Revision,
    Guid VenueId,
    Guid VenueServerId,
    Guid CredentialRevision,
    string DeploymentIssuer,
    DateTimeOffset GeneratedUtc,
    DateTimeOffset ExpiresUtc,
    int PollSeconds,
    int SyncProfile,
    System.Collections.Immutable.ImmutableArray<string> DownloadOrigins,
    System.Collections.Immutable.ImmutableArray<VenueDesiredSale> Sales,
    int DownloadLanes = VenueDesiredStateWire.DefaultDownloadLanes,
    bool DownloadLanesRefused = false,
    BelvoVio.Venue.Serving.FastAuthorityPolicy? FastAuthority = null,
    bool FastAuthorityRefused = false,
    string? FastAuthorityRefusedBlock = null);
