using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoVio.LocalChannel;

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = false)]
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
