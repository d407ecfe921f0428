using BelvoVio.Venue.Sync;

namespace BelvoVio.Venue.Runtime;

/// <summary>
/// One sale's long-lived sync session: the same object across every pass, current while the plan in
/// force still syncs its scope.
/// </summary>
internal sealed class VenueSyncSession(SyncScope scope, Func<VenueSalePlan?> plan) : ISyncSession
{
    public SyncScope Scope => scope;

    public bool IsCurrent => plan()?.Sync.Contains(scope) == true;
}

/// <summary>
/// The enrollment's device credential, given only for scopes of its own server and credential
/// revision.
/// </summary>
internal sealed class VenueSyncCredential(string credential, Guid serverId, Guid credentialRevision) : ISyncDeviceCredential
{
    public string ReadCurrent(SyncScope scope) =>
        scope.VenueServerId == serverId && scope.CredentialRevision == credentialRevision
            ? credential : throw new SyncRefusedException();
}
