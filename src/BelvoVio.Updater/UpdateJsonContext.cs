using BelvoVio.Server.Installation;
using System.Text.Json.Serialization;

namespace BelvoVio.Updater;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow)]
[JsonSerializable(typeof(UpdateStatus))]
[JsonSerializable(typeof(UpdateHeartbeatV2))]
[JsonSerializable(typeof(AppStartReport))]
[JsonSerializable(typeof(EngineRollbackReport))]
[JsonSerializable(typeof(CommandLedger))]
[JsonSerializable(typeof(EngineState))]
[JsonSerializable(typeof(AppSlots))]
[JsonSerializable(typeof(BootPass))]
[JsonSerializable(typeof(ForkDeviceState))]
[JsonSerializable(typeof(ForkCloudState))]
public partial class UpdateJsonContext : JsonSerializerContext;
