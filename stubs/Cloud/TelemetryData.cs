// Part of the cloud stand-in (see Program.cs): what the telemetry and discovery routes received.
using System.Text.Json;

namespace BelvoVio.Cloud;

/// <summary>
/// What the venues reported through the device API (heartbeats, lot progress, their LAN
/// registration), kept per server in telemetry.json in the state folder.
/// </summary>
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
