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
    /// <summary>
    /// The message is always the fixed "local-channel-refused". Only Reason varies, and it first
    /// passes through ClosedToken.Of.
    /// </summary>
    public sealed class ChannelRefusedException : Exception { public ChannelRefusedException(string reason = "refused") : base("local-channel-refused") { Reason = ClosedToken.Of(reason); } public string Reason { get; } }
    public static class ChannelPolicy {
        public const string Administrators = "S-1-5-32-544";
        public const string Network = "S-1-5-2";
        public const string Interactive = "S-1-5-4";
        public static string UpdaterSid => RoleInstallPolicy.UpdaterSid;
        /// <summary>
        /// Any role other than Venue or Gateway is refused, and Service and Sid inherit that
        /// refusal.
        /// </summary>
        public static InstallRole Install(ChannelRole role) => role switch { ChannelRole.Venue => InstallRole.VenueServer, ChannelRole.Gateway => InstallRole.GatewayServer, _ => throw new ChannelRefusedException() };
        public static string Service(ChannelRole role) => RoleInstallPolicy.Service(Install(role)).Name;
        public static string Sid(ChannelRole role) => RoleInstallPolicy.Service(Install(role)).Sid;
        /// <summary>
        /// An empty attempt is refused. The name ends in the attempt's 32 hex digits, because the
        /// "N" format has no hyphens.
        /// </summary>
        public static string HelperName(Guid attempt) { if (attempt == Guid.Empty) throw new ChannelRefusedException(); return RoleInstallPolicy.Channel.LocalNamePrefix + "RoleHelper.v2." + attempt.ToString("N"); }
        /// <summary>
        /// Control is labelled high integrity, and App and Updater medium. Helper takes only a
        /// logon SID of the form S-1-5-5-x-y, with each part 1 to 10 digits. Null or any other text
        /// is refused.
        /// </summary>
        public static string PipeSddl(ChannelRole role, PipeKind kind, string logonSid = null) => kind switch {
            PipeKind.Control => "D:P(A;;GA;;;SY)(A;;GA;;;" + Sid(role) + ")(A;;0x00100083;;;BA)S:(ML;;NW;;;HI)",
            PipeKind.App => "D:P(A;;GA;;;SY)(A;;GA;;;" + Sid(role) + ")(A;;0x00100083;;;BA)(A;;0x00100083;;;IU)S:(ML;;NW;;;ME)",
            PipeKind.Updater => "D:P(A;;GA;;;SY)(A;;0x00100083;;;BA)(A;;0x00100083;;;IU)S:(ML;;NW;;;ME)",
            PipeKind.Helper when logonSid != null && Regex.IsMatch(logonSid, "\\AS-1-5-5-[0-9]{1,10}-[0-9]{1,10}\\z") => "O:BAG:SYD:P(A;;GA;;;SY)(A;;GA;;;BA)(A;;0x00100083;;;" + logonSid + ")S:(ML;;NW;;;ME)",
            _ => throw new ChannelRefusedException()
        };
        /// <summary>
        /// The Updater kind grants the updater's SID instead of the role's service SID. Every other
        /// kind grants the role's SID.
        /// </summary>
        public static string ParametersSddl(ChannelRole role, PipeKind kind) => "D:P(A;CI;KA;;;SY)(A;CI;KA;;;BA)(A;CI;KR;;;BU)(A;CI;0x20007;;;" + (kind == PipeKind.Updater ? UpdaterSid : Sid(role)) + ")";
        /// <summary>
        /// These are the operations that need a burned approval and may run only after hello (see
        /// ChannelSession.Operate).
        /// </summary>
        public static bool BoundOperation(string op) => op is "pair" or "checkPair" or "confirmPair" or "linkGateway";
        public static bool RoleOperation(ChannelRole role, string op) => role switch { ChannelRole.Venue => op is "pair" or "checkPair" or "confirmPair", ChannelRole.Gateway => op == "linkGateway", _ => false };
        /// <summary>
        /// This is the whole operation matrix. A pipe/peer pair that is not listed, or an unlisted
        /// op, gives false. Control serves Admin and Updater peers with different sets.
        /// </summary>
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
