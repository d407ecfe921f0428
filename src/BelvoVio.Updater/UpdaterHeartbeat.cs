using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelvoVio.LocalChannel;
using BelvoVio.Server.Core.Security;
using BelvoVio.Server.Installation;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelvoVio.Updater;

/// <summary>
/// The fork-guarded heartbeat: every five minutes an UpdateHeartbeatV2 (the updater's status, the app
/// starts, the engine's cloud rollbacks, the service update and the last legacy retirement) is built
/// inside ForkGuardDevice.Prepare and posted as a ForkRequest to &lt;ApiOrigin&gt;/api/updater/heartbeat
/// with the role's credential; the ForkAck is applied, and a failed send is retried after RetryDelay.
/// </summary>
public sealed class UpdaterHeartbeat(string dataDirectory, IMachineSecretProtector protector, Func<RoleCredential?> credential,
    UpdaterStatusSource status, AppStartCounter starts, IEnginePlatform engine, ICommandLedger ledger,
    ILogger<UpdaterHeartbeat> logger, HttpMessageHandler? handler = null) : BackgroundService
{
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(5);
    public static readonly Uri Endpoint = new(ChannelIdentity.Compiled.ApiOrigin + "/api/updater/heartbeat");
    private readonly HttpClient client = handler is null ? new() { Timeout = TimeSpan.FromSeconds(30) } : new(handler);
    private ForkGuardDevice? device;
    private Guid epoch;

    /// <summary>Sends one heartbeat (or resends the one still pending) and applies the cloud's answer.</summary>
    public async Task<ForkAck> BeatAsync(RoleCredential role, CancellationToken ct)
    {
        if (device is null || epoch != role.Epoch)
        {
            device?.Dispose();
            device = null;
            device = new ForkGuardDevice(new ForkDeviceFile(dataDirectory, role.Epoch, protector));
            epoch = role.Epoch;
        }
        var update = await status.ReadAsync(ct);
        var state = engine.Read();
        var report = starts.Report(update.AppVersion);
        var request = device.Prepare((nonce, counter) => JsonSerializer.SerializeToUtf8Bytes(new UpdateHeartbeatV2(2, nonce, counter,
            update, report, [.. (state.CloudRollbacks ?? []).Select(r => new EngineRollbackReport(r.Version, r.Count, r.AutomaticReadmissionUsed))],
            state.ServiceUpdate, ledger.Read().LastRetirement), UpdateJsonContext.Default.UpdateHeartbeatV2));
        using var message = new HttpRequestMessage(HttpMethod.Post, Endpoint)
        {
            Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(request, ForkWireJson.Default.ForkRequest)),
        };
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        message.Headers.Authorization = AuthenticationHeaderValue.Parse(role.Authorization);
        using var response = await client.SendAsync(message, ct);
        response.EnsureSuccessStatusCode();
        var ack = JsonSerializer.Deserialize(await response.Content.ReadAsByteArrayAsync(ct), ForkWireJson.Default.ForkAck)
            ?? throw new UpdateRefused("trustRefused");
        device.Acknowledge(ack);
        return ack;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var failures = 0;
        while (!stoppingToken.IsCancellationRequested)
        {
            var wait = Interval;
            try
            {
                if (credential() is not { } role)
                    logger.LogInformation("Updater heartbeat: the role holds no cloud credential yet");
                else
                {
                    var ack = await BeatAsync(role, stoppingToken);
                    logger.LogInformation("Updater heartbeat {Sequence} acknowledged: {State}", ack.Sequence, ack.State);
                    failures = 0;
                }
            }
            catch (UpdateRefused refused) when (refused.Reason == "forkSuspected")
            {
                logger.LogError("Updater heartbeat: the cloud suspects a fork of this device; no heartbeat is sent");
            }
            catch (Exception failure) when (failure is not OperationCanceledException || !stoppingToken.IsCancellationRequested)
            {
                wait = ForkGuardDevice.RetryDelay(failures++);
                logger.LogWarning("Updater heartbeat failed ({Reason}); retrying in {Delay}", failure is UpdateRefused refused ? refused.Reason
                    : failure is HttpRequestException { StatusCode: { } code } ? "HTTP " + (int)code : failure.GetType().Name, wait);
            }
            try { await Task.Delay(wait, stoppingToken); }
            catch (OperationCanceledException) { }
        }
    }

    public override void Dispose()
    {
        device?.Dispose();
        client.Dispose();
        base.Dispose();
    }
}

/// <summary>
/// The fork guard's device state under &lt;data-dir&gt;/updater: fork-device.sealed (sealed with the
/// machine-secret protector under its own purpose) and fork-device.lock, held exclusively for the
/// store's lifetime. A state of another enrollment epoch starts over.
/// </summary>
public sealed class ForkDeviceFile(string dataDirectory, Guid epoch, IMachineSecretProtector protector) : IForkDeviceStore
{
    private static readonly byte[] Purpose = "BelvoVio/updater/fork-device/v1"u8.ToArray();
    private readonly string folder = Directory.CreateDirectory(Path.Combine(dataDirectory, "updater")).FullName;
    private string Sealed => Path.Combine(folder, "fork-device.sealed");

    public IDisposable AcquireLifetimeExclusiveLock() =>
        new FileStream(Path.Combine(folder, "fork-device.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    public ForkDeviceState Read() =>
        File.Exists(Sealed) && JsonSerializer.Deserialize(protector.Unprotect(File.ReadAllBytes(Sealed), Purpose),
            UpdateJsonContext.Default.ForkDeviceState) is { } state && state.Epoch == epoch
            ? state
            : new ForkDeviceState(epoch, 0, null, null!, null, false);

    public void CommitSealed(ForkDeviceState state) =>
        EngineInstall.Write(Sealed, protector.Protect(JsonSerializer.SerializeToUtf8Bytes(state, UpdateJsonContext.Default.ForkDeviceState), Purpose));
}

/// <summary>
/// The cloud credential of the role this updater serves, read from the role's data dir, and the
/// enrollment epoch the fork guard runs under. The venue's enrollment is sealed in
/// &lt;role-data-dir&gt;/pairing under the purpose the venue's pairing store gives it; the gateway's token is
/// opened as the role opens it, and its epoch is the first 16 bytes of the token's SHA-256, as the cloud that issued it derives it.
/// </summary>
public sealed record RoleCredential(string Authorization, Guid Epoch)
{
    public static RoleCredential? Read(string roleDataDirectory, ChannelRole role)
    {
        var enrollment = Path.Combine(roleDataDirectory, "pairing", "enrollment.protected");
        var context = Path.Combine(roleDataDirectory, "channel-state.json");
        if (role == ChannelRole.Gateway && File.Exists(Path.Combine(roleDataDirectory, "machine.key")))
            return new RoleChannelOperations(role, roleDataDirectory, new Server.Stubs.KeyFileProtector(roleDataDirectory)).GatewayToken is { } token
                ? new RoleCredential("Gateway " + token, GatewayEpoch(token)) : null;
        if (role != ChannelRole.Venue || !File.Exists(enrollment) || !File.Exists(context)
            || !File.Exists(Path.Combine(roleDataDirectory, "machine.key")))
            return null;
        using var committed = JsonDocument.Parse(File.ReadAllBytes(context));
        var venue = committed.RootElement.GetProperty("venueId").GetGuid();
        var purpose = System.Text.Encoding.UTF8.GetBytes($"BelvoVio/pairing/v1/{RoleInstallPolicy.VenueServiceName}/"
            + $"{RoleInstallPolicy.Service(InstallRole.VenueServer).Sid}/{LocalInstallation.Id(roleDataDirectory):D}/"
            + $"{ChannelIdentity.Compiled.Issuer}/{venue:D}");
        using var record = JsonDocument.Parse(new Server.Stubs.KeyFileProtector(roleDataDirectory).Unprotect(File.ReadAllBytes(enrollment), purpose));
        return new RoleCredential("VenueDevice " + record.RootElement.GetProperty("credential").GetString(),
            record.RootElement.GetProperty("enrollmentEpoch").GetGuid());
    }

    public static Guid GatewayEpoch(string token) => new(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(token)).AsSpan(0, 16));

    public override string ToString() => "[credential redacted]";
}

/// <summary>The heartbeat's wire: ForkRequest {epoch, sequence, chainToken, bodySha256, body (base64)} and
/// ForkAck {sequence, nextChainToken, state}.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
[JsonSerializable(typeof(ForkRequest))]
[JsonSerializable(typeof(ForkAck))]
public partial class ForkWireJson : JsonSerializerContext;
