// Part of the cloud stand-in (see Program.cs): its pairing state (invitations and paired devices).
namespace BelvoVio.Cloud;

/// <summary>
/// The stand-in's pairing state (invitations and the devices they paired), kept in state.json in
/// its state folder.
/// </summary>
internal sealed class CloudState(string stateDirectory) : StateFile<CloudData>(stateDirectory, "state.json");

internal sealed class CloudData
{
    public string Issuer { get; set; } = "urn:belvovio:deployment:production";
    public List<Invitation> Invitations { get; set; } = [];
    public List<Device> Devices { get; set; } = [];
}

internal sealed class Invitation
{
    public Guid PairingId { get; set; }
    public string Code { get; set; } = "";
    public Guid VenueId { get; set; }
    public string VenueName { get; set; } = "";
    public string CompanyName { get; set; } = "";
    public string? ServerName { get; set; }
    public DateTime ExpiresUtc { get; set; }
    public string? ReservationKey { get; set; }
    public Guid ReservationInstallation { get; set; }
    public DateTime ReservationExpiresUtc { get; set; }
    public Guid? ServerId { get; set; }
}

internal sealed class Device
{
    public Guid ServerId { get; set; }
    public Guid VenueId { get; set; }
    public Guid PairingId { get; set; }
    public string ServerName { get; set; } = "";
    public string Credential { get; set; } = "";
    public Guid CredentialRevision { get; set; }
    /// <summary>The installation that paired (its reservation's), whose device commands the device reads.</summary>
    public Guid InstallationId { get; set; }
}
