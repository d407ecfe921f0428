// Part of the cloud stand-in (see Program.cs): the updater's fork-guarded heartbeat.
using System.Security.Cryptography;
using System.Text.Json;
using BelvoVio.Updater;

namespace BelvoVio.Cloud;

/// <summary>
/// `POST /api/updater/heartbeat` (the venue role's device credential or the gateway's token, as its installation's
/// device commands are read): a ForkRequest whose body is an
/// UpdateHeartbeatV2, accepted by the updater's own ForkGuardCloud under the device's enrollment epoch (a gateway: its token's epoch)
/// with the HMAC key `forkguard.key` of the state folder; the ForkAck is the answer. Each installation's
/// fork state and last accepted heartbeat are kept in `updater-heartbeats.json` and read back on
/// `GET /operator/updater/heartbeats[?installationId=…]`.
/// </summary>
internal static class UpdaterHeartbeatRoutes
{
    internal static void Map(WebApplication app, CloudState state, string stateDirectory, Func<HttpRequest, GatewayRecord?> gateways)
    {
        var store = new StateFile<List<UpdaterHeartbeatRecord>>(stateDirectory, "updater-heartbeats.json");
        var key = ForkKey(stateDirectory);

        app.MapPost("/api/updater/heartbeat", async (HttpRequest http) =>
        {
            var (installation, epoch) = DeviceAuth.Find(state, http) is { } device ? (device.InstallationId, device.CredentialRevision)
                : gateways(http) is { } gateway ? (gateway.InstallationId, RoleCredential.GatewayEpoch(gateway.Token)) : default;
            if (installation == Guid.Empty) return Results.Unauthorized();
            ForkRequest request;
            JsonElement heartbeat;
            try
            {
                request = await JsonSerializer.DeserializeAsync(http.Body, ForkWireJson.Default.ForkRequest) ?? throw new JsonException();
                // The body is held to the heartbeat's own shape before the fork guard takes it.
                JsonSerializer.Deserialize(request.Body, UpdateJsonContext.Default.UpdateHeartbeatV2);
                heartbeat = JsonSerializer.Deserialize<JsonElement>(request.Body);
            }
            catch (Exception failure) when (failure is JsonException or ArgumentNullException or NotSupportedException)
            {
                return Results.Json(new { error = "updater_heartbeat_invalid" }, statusCode: StatusCodes.Status400BadRequest);
            }
            return store.Change(records =>
            {
                var record = records.FirstOrDefault(r => r.InstallationId == installation);
                if (record is null) records.Add(record = new UpdaterHeartbeatRecord { InstallationId = installation });
                // A new enrollment starts a new chain.
                if (record.Epoch != epoch)
                    (record.Epoch, record.Fork) = (epoch, new ForkCloudState(0, null!, [], false));
                ForkResult result;
                try { result = ForkGuardCloud.Accept(record.Epoch, record.Fork, request, key); }
                catch (UpdateRefused refused)
                {
                    return Results.Json(new { error = refused.Reason }, statusCode: StatusCodes.Status400BadRequest);
                }
                record.Fork = result.State;
                record.LastAck = result.Ack.State;
                if (result.Ack.State != "forkSuspected")
                    (record.Sequence, record.ReceivedUtc, record.Heartbeat) = (request.Sequence, DateTime.UtcNow, heartbeat);
                return Results.Json(result.Ack, ForkWireJson.Default.ForkAck);
            });
        });

        app.MapGet("/operator/updater/heartbeats", (Guid? installationId) => store.Read(records => Results.Json(records
            .Where(r => installationId is null || r.InstallationId == installationId).ToArray())));
    }

    // 32 random bytes, created once in the state folder, owner-only.
    private static byte[] ForkKey(string stateDirectory)
    {
        var path = Path.Combine(stateDirectory, "forkguard.key");
        if (!File.Exists(path))
        {
            File.WriteAllBytes(path + ".tmp", RandomNumberGenerator.GetBytes(32));
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path + ".tmp", UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.Move(path + ".tmp", path, overwrite: false);
        }
        return File.ReadAllBytes(path);
    }
}

internal sealed class UpdaterHeartbeatRecord
{
    public Guid InstallationId { get; set; }
    public Guid Epoch { get; set; }
    public ForkCloudState Fork { get; set; } = new(0, null!, [], false);
    public string? LastAck { get; set; }
    public long Sequence { get; set; }
    public DateTime? ReceivedUtc { get; set; }
    public JsonElement? Heartbeat { get; set; }
}
