// Part of the cloud stand-in (see Program.cs): its pairing state (invitations and paired devices).
using System.Text.Json;

namespace BelvoVio.Cloud;

/// <summary>
/// Everything the stand-in cloud knows, kept as one JSON file in its state folder and rewritten
/// whole after each change.
/// </summary>
internal sealed class CloudState
{
    private readonly string path;

    private CloudState(string path, CloudData data)
    {
        this.path = path;
        Data = data;
    }

    internal CloudData Data { get; }

    internal static CloudState Open(string stateDirectory)
    {
        var path = Path.Combine(stateDirectory, "state.json");
        var data = File.Exists(path)
            ? JsonSerializer.Deserialize<CloudData>(File.ReadAllBytes(path)) ?? new CloudData()
            : new CloudData();
        return new CloudState(path, data);
    }

    /// <summary>Runs a change under the state's lock and saves the result.</summary>
    internal T Change<T>(Func<CloudData, T> change)
    {
        lock (this)
        {
            var result = change(Data);
            File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(Data, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(path + ".tmp", path, overwrite: true);
            return result;
        }
    }

    internal T Read<T>(Func<CloudData, T> read)
    {
        lock (this) return read(Data);
    }
}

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
}
