// Part of the cloud stand-in (see Program.cs): what the telemetry and discovery routes received.
using System.Text.Json;

namespace BelvoVio.Cloud;

/// <summary>
/// What the venues reported through the device API (heartbeats, lot progress, their LAN
/// registration), kept per server as telemetry.json in the state folder and rewritten whole after
/// each change.
/// </summary>
internal sealed class TelemetryStore
{
    private readonly string path;
    private readonly TelemetryData data;

    private TelemetryStore(string path, TelemetryData data)
    {
        this.path = path;
        this.data = data;
    }

    internal static TelemetryStore Open(string stateDirectory)
    {
        var path = Path.Combine(stateDirectory, "telemetry.json");
        var data = File.Exists(path)
            ? JsonSerializer.Deserialize<TelemetryData>(File.ReadAllBytes(path)) ?? new TelemetryData()
            : new TelemetryData();
        return new TelemetryStore(path, data);
    }

    internal T Change<T>(Func<TelemetryData, T> change)
    {
        lock (this)
        {
            var result = change(data);
            File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(data, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(path + ".tmp", path, overwrite: true);
            return result;
        }
    }

    internal T Read<T>(Func<TelemetryData, T> read)
    {
        lock (this) return read(data);
    }
}

internal sealed class TelemetryData
{
    /// <summary>The feature flags this cloud knows; an operator narrows it to stand in for an older cloud.</summary>
    public List<string> Features { get; set; } = [.. TelemetryRoutes.AllFeatures];
    public Dictionary<Guid, DeviceTelemetry> Devices { get; set; } = [];

    internal DeviceTelemetry For(Device device) =>
        Devices.TryGetValue(device.ServerId, out var kept) ? kept : Devices[device.ServerId] = new DeviceTelemetry();
}

internal sealed class DeviceTelemetry
{
    /// <summary>The latest heartbeats, oldest first.</summary>
    public List<HeartbeatRecord> Heartbeats { get; set; } = [];
    public Dictionary<int, SaleLots> Sales { get; set; } = [];
    public Registration? Registration { get; set; }
}

internal sealed record HeartbeatRecord(long Sequence, DateTime ReceivedUtc, JsonElement Body);

internal sealed class SaleLots
{
    public Guid AssignmentRevision { get; set; }
    public Dictionary<int, LotRecord> Horses { get; set; } = [];
}

internal sealed record LotRecord(long Sequence, DateTime ReceivedUtc, LotProgress Xray, LotProgress Scope, LotProgress? Other);

internal sealed record LotProgress(int Total, int Held, int Pending, int Failing);

internal sealed record Registration(string LanAddress, int LanPort, string[]? Features, bool? UpgradeRequired,
    DateTime ReceivedUtc, DateTime ExpiresUtc);
