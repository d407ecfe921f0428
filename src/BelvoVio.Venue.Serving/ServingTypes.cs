using System.Net;

namespace BelvoVio.Venue.Serving;

/// <summary>
/// The enrolment a snapshot and a lease are bound to; CredentialRevision is the revision Guid in "D" form.
/// </summary>
public sealed record ServingServerBinding(Guid VenueId, Guid ServerId, string CredentialRevision);

/// <summary>
/// Operational snapshots come from the fast authority feed and must stay fresh; Serving snapshots skip
/// the freshness checks.
/// </summary>
public enum ServingSyncMode { Operational, Serving }

public enum ServingFailure { AuthorityUnavailable, ClockUncertain, KeyUnavailable, Denied, GrantStale }

public enum MediaKind { Unknown, Image, Video, Pdf, Dicom }

public interface IServingAuthority
{
    ValueTask<ServingAdmission> AdmitAsync(ServingIdentity identity, string token, CancellationToken cancellation);
    ValueTask<ServingFailure?> RevalidateAsync(IServingLease lease, CancellationToken cancellation);
}

public interface IServingHealthAuthority
{
    ValueTask<ServingHealth> HealthAsync(CancellationToken cancellation);
}

/// <summary>
/// What an admission hands out; only the authority that issued it can read it back.
/// </summary>
public interface IServingLease;

public interface ITrustedServingClock
{
    ServingClockSample? ReadCurrent();
}

public interface ITrustedServingSnapshotProvider
{
    ServingAuthoritySnapshot? ReadCurrent();
}

public interface IPresenceLinkSource
{
    PresenceLink? Read();
}

public sealed record MdnsServiceRecord(
    string InstanceName,
    string ServiceType,
    string HostName,
    IPAddress Address,
    int Port,
    int InterfaceIndex,
    IReadOnlyList<string> Txt);

public interface IMdnsResponder
{
    Task<bool> RegisterAsync(MdnsServiceRecord record, CancellationToken cancellation);
    Task DeregisterAsync(CancellationToken cancellation);
}

public enum PresenceEvent { MdnsRegistered, MdnsUnavailable }

public enum PresenceLinkReason { None }

public interface IPresenceLog
{
    void Write(PresenceEvent presence, PresenceLinkReason reason);
}
