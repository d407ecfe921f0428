using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoVio.LocalChannel;

public enum HandshakeReplyFailure
{
    InvalidHandshake,
    HandshakeFailure,
}

/// <summary>
/// InstallationId may be null in the request, while the reply always carries one.
/// </summary>
public sealed record HandshakeRequest(
    int SchemaVersion,
    Guid? InstallationId,
    Guid AttemptId,
    string Role,
    string ClientNonce);

public sealed record EnvelopeRequest(
    int SchemaVersion,
    Guid SessionId,
    long SequenceNumber,
    string ClientNonce,
    Guid? KeyId,
    string Proof,
    JsonElement Payload);

public sealed record HandshakeReply(
    int SchemaVersion,
    Guid InstallationId,
    Guid AttemptId,
    string Role,
    string ClientNonce,
    string ServerNonce,
    Guid SessionId);

/// <summary>
/// Payload is nullable here but required on EnvelopeRequest, so a reply may carry no body.
/// </summary>
public sealed record EnvelopeReply(
    int SchemaVersion,
    Guid AttemptId,
    Guid SessionId,
    long RequestSequenceNumber,
    ChannelResult Result,
    Guid? KeyId,
    string Proof,
    JsonElement? Payload);

public sealed record BindingStatus(
    bool AcceptsConnections,
    bool AuthenticationRequired,
    int TransportGeneration,
    bool TransportCurrent);

public sealed record EmptyStatus();

/// <summary>
/// Each status property is optional; PayloadKind is required and must be set on every instance.
/// </summary>
public sealed class ChannelStatus
{
    public required ChannelStatusPayloadKind PayloadKind { get; init; }
    public BindingStatus? Binding { get; init; }
    public EmptyStatus? DesktopApp { get; init; }
    public SetupChannelStatus? Setup { get; init; }
    public EmptyStatus? Updater { get; init; }
    public UpdaterChannelStatus? UpdaterStatus { get; init; }
}

/// <summary>
/// Steps is omitted from the JSON when null, so an absent list and an empty list serialize
/// differently.
/// </summary>
public sealed record SetupChannelStatus(
    Guid AttemptId,
    string Phase,
    bool AuthorizationPending,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<SetupStepStatus>? Steps = null);

public sealed record SetupStepStatus(
    string Code,
    string Status,
    string? StartedAtUtc);

public sealed record UpdaterChannelStatus(
    string State,
    string? CurrentVersion,
    string? NextVersion,
    string? Reason);

public sealed record AuthorizationPayload(string Code);

[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(HandshakeRequest))]
[JsonSerializable(typeof(HandshakeReply))]
[JsonSerializable(typeof(EnvelopeRequest))]
[JsonSerializable(typeof(EnvelopeReply))]
[JsonSerializable(typeof(BindingStatus))]
[JsonSerializable(typeof(EmptyStatus))]
[JsonSerializable(typeof(ChannelStatus))]
[JsonSerializable(typeof(SetupChannelStatus))]
[JsonSerializable(typeof(SetupStepStatus))]
[JsonSerializable(typeof(UpdaterChannelStatus))]
[JsonSerializable(typeof(AuthorizationPayload))]
internal partial class ChannelJson : JsonSerializerContext;
