using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelvoVio.Server.Installation;

namespace BelvoVio.LocalChannel;

/// <summary>
/// Wire shape of one status message; every field but State is nullable so a reply can carry only
/// what applies. Serialized through ChannelJson, so property names go out camel-cased, e.g.
/// ManifestChecksum becomes "manifestChecksum".
/// </summary>
public sealed record ChannelStatus(
    string State,
    string? Download,
    Guid? Installation,
    Guid? Generation,
    Guid? ManifestChecksum,
    Guid? DoctorCapsuleChecksum,
    Guid? TargetRegistryChecksum,
    Guid? Heartbeat,
    int? HeartbeatSequence,
    Guid? InstallerIdentity,
    string? InstallerVersion,
    double? InstallerUptimeSeconds,
    string? LastUpdatedUtc,
    uint? LastInstallVersion,
    string? PublisherCertificate,
    string? PublishCertificateSecret,
    string? TargetRuntimeIdentifier,
    DateTime? BindingProofValidUntilUtc);

/// <summary>
/// Only the nonce is carried; camel-casing makes it "bindingNonce" on the wire.
/// </summary>
public sealed record BindingStatus(string BindingNonce);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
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
partial class ChannelJson : JsonSerializerContext;
