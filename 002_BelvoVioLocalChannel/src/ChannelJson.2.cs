using System.Text.Json.Serialization;
using BelvoVio.Server.Installation;

namespace BelvoVio.LocalChannel;

/// <summary>
/// No string-enum converter is configured on ChannelJson, so these members go over the channel as
/// their numeric values. Reordering or inserting members changes what the other side reads.
/// </summary>
public enum UpdaterChannelState
{
    Ready,
    Requested,
    AttemptingLaunch,
    LaunchFailed
}

public sealed record AssemblySourceManifestEntry(
    string Path,
    string TokenName,
    string RegisteredAssemblyDigest,
    string SourceFileDigest);

/// <summary>
/// Only reaches the wire nested inside UpdaterChannelStatus. It is serialized through that type's
/// registration in ChannelJson, with camelCase property names.
/// </summary>
public sealed record AssemblySourceManifest(
    string PackageVersion,
    string SourceRoot,
    string SourceSnapshotDigest,
    string SourceTreeDigest,
    IReadOnlyList<AssemblySourceManifestEntry> Files,
    long SerializedBytes,
    FileCloneResult? CloneResult = null);

/// <summary>
/// Trailing parameters carry defaults, so a payload that omits them deserializes with those
/// defaults.
/// </summary>
public sealed record UpdaterChannelStatus(
    UpdaterChannelState State,
    bool SingleFlight,
    DateTime? LastRequestUtc,
    string? ExpectedPackageVersion,
    string? ExpectedCertificateDigest,
    string InstallerPath,
    AssemblySourceManifest? AssemblySource = null,
    string InstallerStderrPath = "",
    int? ExitCode = null,
    string? ResultPath = null,
    ComponentUpdateResult? Result = null);

[JsonSourceGenerationOptions(
    WriteIndented = false,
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
