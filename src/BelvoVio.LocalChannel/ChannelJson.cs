using System.Text.Json.Serialization;

#nullable enable

namespace BelvoVio.LocalChannel;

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
[JsonSerializable(typeof(UpdateAuthorityStatus))]
[JsonSerializable(typeof(AuthorizationPayload))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
internal partial class ChannelJson : JsonSerializerContext;
