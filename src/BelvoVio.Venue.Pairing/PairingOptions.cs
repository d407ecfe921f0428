/*
 * Holds the pairing settings, the peer and result records and the exceptions pairing raises.
 * Origin, issuer and service name are read from the compiled channel identity, not from the
 * settings.
 */
using System.IO;
using System.Text.RegularExpressions;
using BelvoVio.Server.Installation;

namespace BelvoVio.Venue.Pairing;

public sealed record PairingOptions(
    bool Enabled,
    string Issuer,
    Guid InstallationId,
    Guid DesktopInstallationId,
    string ServiceSid,
    string DataDirectory)
{
    public static string ApiOrigin => ChannelIdentity.Compiled.ApiOrigin;
    public static string DeploymentIssuer => ChannelIdentity.Compiled.Issuer;
    public static string ServiceName => ChannelIdentity.Compiled.VenueService;
    /// <summary>
    /// Returns the compiled issuer only on an exact, case-sensitive match with the compiled
    /// deployment name, and null otherwise.
    /// </summary>
    public static string? IssuerForDeployment(string deployment) =>
        deployment == ChannelIdentity.Compiled.Name ? DeploymentIssuer : null;
    /// <summary>
    /// ServiceSid must be the whole string S-1-5-80 followed by exactly five dash groups of 1 to 10
    /// digits. So S-1-5-80-1-2-3-4-5 passes and S-1-5-80-1-2-3-4 fails, and a null SID is tested as
    /// empty and fails.
    /// </summary>
    internal bool Valid => Enabled
                           && Issuer == DeploymentIssuer
                           && InstallationId != Guid.Empty
                           && DesktopInstallationId != Guid.Empty
                           && Regex.IsMatch(ServiceSid ?? "", @"\AS-1-5-80(?:-[0-9]{1,10}){5}\z")
                           && Path.IsPathFullyQualified(DataDirectory);
}

public sealed record PairingPeer(
    Guid InstallationId,
    Guid DesktopInstallationId,
    string ServiceName,
    string ServiceSid,
    bool MutuallyAuthenticated,
    bool CurrentLocalAdministrator,
    bool InstalledServiceProcessVerified);

public sealed record PairingResult(
    PairingOutcome Outcome,
    Guid? PairingId = null,
    Guid? VenueId = null,
    Guid? VenueServerId = null,
    Guid? CredentialRevision = null,
    Guid? EnrollmentEpoch = null);

internal sealed class PairingRefusal(bool integrity = false) : Exception("venue-pairing-unavailable")
{
    internal bool Integrity { get; } = integrity;
}

internal class PairingRejected : Exception { internal PairingRejected() : base("venue-pairing-refused") { } }
internal sealed class PairingThrottled : PairingRejected { internal PairingThrottled() { } }
