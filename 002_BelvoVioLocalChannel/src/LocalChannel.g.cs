using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using BelvoVio.Server.Installation;
namespace BelvoVio.LocalChannel {
    internal partial class ChannelJson : JsonSerializerContext, IJsonTypeInfoResolver {
        public JsonTypeInfo<uint> UInt32 { get => _UInt32 ??= (JsonTypeInfo<uint>)Options.GetTypeInfo(typeof(uint)); }
        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "Converter is always compatible with the generated type info.")]
        private JsonTypeInfo<string> Create_String(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<string>(options, JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "Converter is always compatible with the generated type info.")]
        private JsonTypeInfo<uint> Create_UInt32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<uint>(options, out JsonTypeInfo<uint> jsonTypeInfo))
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<uint>(options, JsonMetadataServices.UInt32Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public JsonTypeInfo<uint?> NullableUInt32 { get => _NullableUInt32 ??= (JsonTypeInfo<uint?>)Options.GetTypeInfo(typeof(uint?)); }
        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AotAnalysis", "IL3050:RequiresDynamicCode", Justification = "Converter is always compatible with the generated type info.")]
        private JsonTypeInfo<uint?> Create_NullableUInt32(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<uint?>(options, out JsonTypeInfo<uint?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<uint>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<uint?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static readonly global::System.Text.Json.JsonSerializerOptions s_defaultOptions = new() { Converters = { }, PropertyNamingPolicy = global::System.Text.Json.JsonNamingPolicy.CamelCase };
        /// <summary>The default associated <see cref="ChannelJson"/> instance.</summary>
        public static ChannelJson Default { get; } = new(new global::System.Text.Json.JsonSerializerOptions(s_defaultOptions));
        /// <summary>The source-generated options associated with this context.</summary>
        protected override JsonSerializerOptions? GeneratedSerializerOptions { get; } = s_defaultOptions;
        public ChannelJson() : base(null) {
        }
        public ChannelJson(JsonSerializerOptions options) : base(options) {
        }
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }
            jsonTypeInfo = null;
            return false;
        }
        private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter != null && converter.CanConvert(type))
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }
            return null;
        }
        private static JsonConverter ExpandConverter(Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }
            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options)!;
                if (converter == null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }
            return converter;
        }

        /// <inheritdoc/>
        public override JsonTypeInfo? GetTypeInfo(Type type)
        {
            Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        /// <inheritdoc/>
        JsonTypeInfo? IJsonTypeInfoResolver.GetTypeInfo(Type type, JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return Create_Boolean(options);
            }
            if (type == typeof(double))
            {
                return Create_Double(options);
            }
            if (type == typeof(double?))
            {
                return Create_NullableDouble(options);
            }
            if (type == typeof(IReadOnlyList<SetupStepStatus>))
            {
                return Create_IReadOnlyListSetupStepStatus(options);
            }
            if (type == typeof(DateTime))
            {
                return Create_DateTime(options);
            }
            if (type == typeof(DateTime?))
            {
                return Create_NullableDateTime(options);
            }
            if (type == typeof(Guid))
            {
                return Create_Guid(options);
            }
            if (type == typeof(Guid?))
            {
                return Create_NullableGuid(options);
            }
            if (type == typeof(JsonElement))
            {
                return Create_JsonElement(options);
            }
            if (type == typeof(AuthorizationPayload))
            {
                return Create_AuthorizationPayload(options);
            }
            if (type == typeof(BindingStatus))
            {
                return Create_BindingStatus(options);
            }
            if (type == typeof(ChannelStatus))
            {
                return Create_ChannelStatus(options);
            }
            if (type == typeof(EmptyStatus))
            {
                return Create_EmptyStatus(options);
            }
            if (type == typeof(EnvelopeReply))
            {
                return Create_EnvelopeReply(options);
            }
            if (type == typeof(EnvelopeRequest))
            {
                return Create_EnvelopeRequest(options);
            }
            if (type == typeof(HandshakeReply))
            {
                return Create_HandshakeReply(options);
            }
            if (type == typeof(HandshakeRequest))
            {
                return Create_HandshakeRequest(options);
            }
            if (type == typeof(SetupChannelStatus))
            {
                return Create_SetupChannelStatus(options);
            }
            if (type == typeof(SetupStepStatus))
            {
                return Create_SetupStepStatus(options);
            }
            if (type == typeof(UpdaterChannelStatus))
            {
                return Create_UpdaterChannelStatus(options);
            }
            if (type == typeof(int))
            {
                return Create_Int32(options);
            }
            if (type == typeof(int?))
            {
                return Create_NullableInt32(options);
            }
            if (type == typeof(string))
            {
                return Create_String(options);
            }
            if (type == typeof(uint))
            {
                return Create_UInt32(options);
            }
            if (type == typeof(uint?))
            {
                return Create_NullableUInt32(options);
            }
            return null;
        }
        private static readonly global::System.Text.Json.JsonEncodedText PropName_authorizationId = global::System.Text.Json.JsonEncodedText.Encode("authorizationId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_appProcessId = global::System.Text.Json.JsonEncodedText.Encode("appProcessId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_bindingNonce = global::System.Text.Json.JsonEncodedText.Encode("bindingNonce");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_contextRevision = global::System.Text.Json.JsonEncodedText.Encode("contextRevision");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_operation = global::System.Text.Json.JsonEncodedText.Encode("operation");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_role = global::System.Text.Json.JsonEncodedText.Encode("role");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_phase = global::System.Text.Json.JsonEncodedText.Encode("phase");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_pairingId = global::System.Text.Json.JsonEncodedText.Encode("pairingId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_venueId = global::System.Text.Json.JsonEncodedText.Encode("venueId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_venueServerId = global::System.Text.Json.JsonEncodedText.Encode("venueServerId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_credentialRevision = global::System.Text.Json.JsonEncodedText.Encode("credentialRevision");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_enrollmentEpoch = global::System.Text.Json.JsonEncodedText.Encode("enrollmentEpoch");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_diagnosticReportId = global::System.Text.Json.JsonEncodedText.Encode("diagnosticReportId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_gatewayId = global::System.Text.Json.JsonEncodedText.Encode("gatewayId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_updateAuthorityId = global::System.Text.Json.JsonEncodedText.Encode("updateAuthorityId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_updateAuthorityVersion = global::System.Text.Json.JsonEncodedText.Encode("updateAuthorityVersion");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_updateAuthorityAgeSeconds = global::System.Text.Json.JsonEncodedText.Encode("updateAuthorityAgeSeconds");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_heldReason = global::System.Text.Json.JsonEncodedText.Encode("heldReason");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_conflictOwnerPid = global::System.Text.Json.JsonEncodedText.Encode("conflictOwnerPid");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_venueName = global::System.Text.Json.JsonEncodedText.Encode("venueName");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_companyName = global::System.Text.Json.JsonEncodedText.Encode("companyName");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_serverName = global::System.Text.Json.JsonEncodedText.Encode("serverName");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_reservationExpiresUtc = global::System.Text.Json.JsonEncodedText.Encode("reservationExpiresUtc");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_schemaVersion = global::System.Text.Json.JsonEncodedText.Encode("schemaVersion");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_sessionId = global::System.Text.Json.JsonEncodedText.Encode("sessionId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_requestId = global::System.Text.Json.JsonEncodedText.Encode("requestId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_outcome = global::System.Text.Json.JsonEncodedText.Encode("outcome");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_status = global::System.Text.Json.JsonEncodedText.Encode("status");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_clientNonce = global::System.Text.Json.JsonEncodedText.Encode("clientNonce");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_serverNonce = global::System.Text.Json.JsonEncodedText.Encode("serverNonce");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_payload = global::System.Text.Json.JsonEncodedText.Encode("payload");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_installationId = global::System.Text.Json.JsonEncodedText.Encode("installationId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_attemptId = global::System.Text.Json.JsonEncodedText.Encode("attemptId");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_authorizationPending = global::System.Text.Json.JsonEncodedText.Encode("authorizationPending");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_steps = global::System.Text.Json.JsonEncodedText.Encode("steps");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_step = global::System.Text.Json.JsonEncodedText.Encode("step");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_state = global::System.Text.Json.JsonEncodedText.Encode("state");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_reason = global::System.Text.Json.JsonEncodedText.Encode("reason");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_appVersion = global::System.Text.Json.JsonEncodedText.Encode("appVersion");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_appOfferedVersion = global::System.Text.Json.JsonEncodedText.Encode("appOfferedVersion");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_engineVersion = global::System.Text.Json.JsonEncodedText.Encode("engineVersion");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_updaterVersion = global::System.Text.Json.JsonEncodedText.Encode("updaterVersion");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_engineOfferedVersion = global::System.Text.Json.JsonEncodedText.Encode("engineOfferedVersion");
        private static readonly global::System.Text.Json.JsonEncodedText PropName_observedUtc = global::System.Text.Json.JsonEncodedText.Encode("observedUtc");
    }
    public sealed class ChannelRefusedException : Exception { public ChannelRefusedException(string reason = "refused") : base("local-channel-refused") { Reason = ClosedToken.Of(reason); } public string Reason { get; } }
    public static class ChannelPolicy {
        public const string Administrators = "S-1-5-32-544";
        public const string Network = "S-1-5-2";
        public const string Interactive = "S-1-5-4";
        public static string UpdaterSid => RoleInstallPolicy.UpdaterSid;
        public static InstallRole Install(ChannelRole role) => role switch { ChannelRole.Venue => InstallRole.VenueServer, ChannelRole.Gateway => InstallRole.GatewayServer, _ => throw new ChannelRefusedException() };
        public static string Service(ChannelRole role) => RoleInstallPolicy.Service(Install(role)).Name;
        public static string Sid(ChannelRole role) => RoleInstallPolicy.Service(Install(role)).Sid;
        public static string HelperName(Guid attempt) { if (attempt == Guid.Empty) throw new ChannelRefusedException(); return RoleInstallPolicy.Channel.LocalNamePrefix + "RoleHelper.v2." + attempt.ToString("N"); }
        public static string PipeSddl(ChannelRole role, PipeKind kind, string logonSid = null) => kind switch {
            PipeKind.Control => "D:P(A;;GA;;;SY)(A;;GA;;;" + Sid(role) + ")(A;;0x00100083;;;BA)S:(ML;;NW;;;HI)",
            PipeKind.App => "D:P(A;;GA;;;SY)(A;;GA;;;" + Sid(role) + ")(A;;0x00100083;;;BA)(A;;0x00100083;;;IU)S:(ML;;NW;;;ME)",
            PipeKind.Updater => "D:P(A;;GA;;;SY)(A;;0x00100083;;;BA)(A;;0x00100083;;;IU)S:(ML;;NW;;;ME)",
            PipeKind.Helper when logonSid != null && Regex.IsMatch(logonSid, "\\AS-1-5-5-[0-9]{1,10}-[0-9]{1,10}\\z") => "O:BAG:SYD:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;0x00100083;;;" + logonSid + ")S:(ML;;NW;;;ME)",
            _ => throw new ChannelRefusedException()
        };
        public static string ParametersSddl(ChannelRole role, PipeKind kind) => "D:P(A;CI;KA;;;SY)(A;CI;KA;;;BA)(A;CI;KR;;;BU)(A;CI;0x20007;;;" + (kind == PipeKind.Updater ? UpdaterSid : Sid(role)) + ")";
        public static bool BoundOperation(string op) => op is "pair" or "checkPair" or "confirmPair" or "linkGateway";
        public static bool RoleOperation(ChannelRole role, string op) => role switch { ChannelRole.Venue => op is "pair" or "checkPair" or "confirmPair", ChannelRole.Gateway => op == "linkGateway", _ => false };
        internal static bool Allowed(PipeKind pipe, PeerKind peer, string op) => pipe switch {
            PipeKind.App when peer == PeerKind.App => op is "hello" or "status" or "selfTest" or "pair" or "checkPair" or "confirmPair" or "linkGateway",
            PipeKind.Control when peer == PeerKind.Admin => op is "setContext" or "authorizePair" or "status" or "setIngressMode",
            PipeKind.Control when peer == PeerKind.Updater => op is "readUpdateAuthority" or "prepareForUpdate" or "resume" or "status" or "setIngressMode",
            PipeKind.Helper when peer == PeerKind.App => op is "setupStatus" or "setContext" or "bindPair" or "migrateGateway" or "removeRole",
            PipeKind.Updater when peer == PeerKind.App => op is "updateStatus" or "checkNow" or "returnToPreviousGateway",
            PipeKind.Updater when peer == PeerKind.Launcher => op is "appStarted" or "appStartFailed",
            _ => false
        };
    }
}
