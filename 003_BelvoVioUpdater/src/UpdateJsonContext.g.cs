#nullable enable annotations
#nullable disable warnings

using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;

namespace BelvoVio.Updater
{
    /// <summary>
    /// Source-generation options for update report and status documents.
    /// </summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(
        PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase,
        UnmappedMemberHandling = global::System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(UpdateStatus))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(UpdateHeartbeatV2))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(AppStartReport))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(EngineRollbackReport))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(CommandLedger))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(EngineState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(AppSlots))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(BootPass))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(ForkDeviceState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(ForkCloudState))]
    public partial class UpdateJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
