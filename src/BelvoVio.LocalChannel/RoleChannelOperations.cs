using System.Text.Json;
using System.Text.Json.Serialization;
using BelvoVio.Server.Core.Security;
using BelvoVio.Server.Installation;

namespace BelvoVio.LocalChannel;

/// <summary>The role's own channel operations: status, setContext (venue {venueId}, gateway
/// {clinicId}) and the gateway's bound linkGateway. The context and the link are kept in
/// <c>&lt;data-dir&gt;/channel-state.json</c>, the gateway token sealed for the gateway service.
/// Every other operation is refused: its handling is not this role's to give.</summary>
public sealed class RoleChannelOperations : IChannelOperations
{
    private readonly ChannelRole role;
    private readonly string path;
    private readonly MachineSecretEnvelope? gatewayToken;
    private volatile RoleChannelState state;

    public RoleChannelOperations(ChannelRole role, string dataDirectory, IMachineSecretProtector protector)
    {
        this.role = role;
        path = Path.Combine(dataDirectory, "channel-state.json");
        gatewayToken = role == ChannelRole.Gateway
            ? new MachineSecretEnvelope(protector, RoleInstallPolicy.GatewayServiceName, "gateway-token")
            : null;
        state = Read() ?? new RoleChannelState(Guid.Empty, null, null, null, null);
    }

    /// <summary>The last committed context revision (empty before the first setContext); the
    /// channel commits it again on start.</summary>
    public Guid ContextRevision => state.ContextRevision;

    /// <summary>The venue of the committed context (venue role), null before the first setContext.</summary>
    public Guid? VenueId => state.VenueId;

    /// <summary>The gateway's linked token, opened (gateway role), null before linkGateway.</summary>
    public string? GatewayToken => state.GatewayToken is { } sealedToken ? gatewayToken?.Open(sealedToken) : null;

    public Task<OperationResult> ExecuteAsync(string operation, JsonElement payload, ChannelSession session, CancellationToken cancellation)
    {
        switch (operation)
        {
            case "status":
                return Task.FromResult(Status("ok") with { ReasonRequested = ChannelWire.StatusReasons(payload) });
            case "setContext":
                var next = role == ChannelRole.Venue
                    ? state with { ContextRevision = Guid.NewGuid(), VenueId = ChannelWire.Id(payload, "venueId") }
                    : state with { ContextRevision = Guid.NewGuid(), ClinicId = ChannelWire.ClinicId(payload) };
                Write(next);
                // The context is committed only once it reads back from disk as written.
                if (Read() != next)
                    return Task.FromResult(Status("refused"));
                session.CommitContextReadback(next.ContextRevision);
                state = next;
                return Task.FromResult(Status("ok"));
            case "linkGateway" when gatewayToken is not null && session.ExecutingBound == operation:
                var (gatewayId, token) = ChannelWire.LinkGateway(payload);
                var linked = state with { GatewayId = gatewayId, GatewayToken = gatewayToken.Seal(token) };
                Write(linked);
                state = linked;
                return Task.FromResult(Status("ok"));
            default:
                return Task.FromResult(Status("refused"));
        }
    }

    private OperationResult Status(string outcome)
    {
        var current = state;
        var phase = current.ContextRevision == Guid.Empty ? "awaitingContext"
            : role == ChannelRole.Venue ? "awaitingInvitation"
            : current.GatewayId is null ? "awaitingLink" : "linked";
        return new OperationResult(outcome, role == ChannelRole.Venue
            ? new ChannelStatus("venue", phase, VenueId: current.VenueId)
            : new ChannelStatus("gateway", phase, GatewayId: current.GatewayId));
    }

    private RoleChannelState? Read() => File.Exists(path)
        ? JsonSerializer.Deserialize(File.ReadAllBytes(path), RoleChannelJson.Default.RoleChannelState)
        : null;

    // Written beside the file, flushed to disk and moved over it, so a crash leaves the old state or the new.
    private void Write(RoleChannelState next)
    {
        var written = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var file = new FileStream(written, new FileStreamOptions
        {
            Mode = FileMode.CreateNew, Access = FileAccess.Write,
            UnixCreateMode = OperatingSystem.IsWindows() ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite,
        }))
        {
            JsonSerializer.Serialize(file, next, RoleChannelJson.Default.RoleChannelState);
            file.Flush(flushToDisk: true);
        }
        File.Move(written, path, overwrite: true);
    }
}

internal sealed record RoleChannelState(Guid ContextRevision, Guid? VenueId, int? ClinicId, int? GatewayId, string? GatewayToken);

[JsonSerializable(typeof(RoleChannelState))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class RoleChannelJson : JsonSerializerContext;
