using System.Collections.Generic;

namespace BelvoVio.LocalChannel;

/// <summary>OS-asserted logon token facts, captured when the connection is accepted. The extractor
/// reads the process token, never the packet or any self-asserted identity.</summary>
public sealed record TokenFacts(
    string UserSid,
    IReadOnlyDictionary<string, uint> Groups,
    int Integrity,
    int ElevationType,
    bool Restricted,
    bool HasRestrictingSids,
    bool AppContainer,
    int SessionId,
    IReadOnlyDictionary<string, uint>? RestrictingSids = null)
{
    /// <summary>The state that can never establish a peer: no identity, no groups, and every
    /// restriction flag set.</summary>
    public static TokenFacts Unread { get; } = new(
        string.Empty,
        new Dictionary<string, uint>(),
        0, 0, true, true, true, 0);

    /// <summary>The group is enabled and NOT deny-only. A disabled or deny-only Administrators
    /// membership confers nothing and must not be mistaken for one.</summary>
    public bool Enabled(string sid) =>
        Groups.TryGetValue(sid, out var attributes)
        && (attributes & 0x0000_0004u) != 0
        && (attributes & 0x0000_0010u) == 0;

    /// <summary>The token carries BUILTIN\Administrators, either enabled or deny-only.</summary>
    public bool HasAdminGroup =>
        Groups.TryGetValue(ChannelPolicy.Administrators, out var a) && (a & (0x0000_0004u | 0x0000_0010u)) != 0;

    /// <summary>No restriction of ANY kind: not a restricted token, no restricting SIDs and no
    /// AppContainer.</summary>
    public bool Unrestricted => !Restricted && !HasRestrictingSids && !AppContainer;

    /// <summary>A MEDIUM App: unrestricted, medium integrity, not fully elevated and from an
    /// interactive logon. Administrators membership is not refused — a non-elevated administrator
    /// (Administrators deny-only) is accepted; what it may then do is decided by the caller.</summary>
    public bool MediumApp =>
        Unrestricted
        && Integrity == 8192
        && ElevationType != 2
        && Enabled(ChannelPolicy.Interactive)   // INTERACTIVE: a network/batch/service logon is not an App
        && !Groups.ContainsKey(ChannelPolicy.Network); // An App does not arrive through a NETWORK logon

    /// <summary>An elevated administrator: unrestricted, High integrity or above, Administrators
    /// enabled and an elevation type of default or full.</summary>
    public bool ElevatedAdmin =>
        Unrestricted
        && Integrity >= 12288
        && Enabled(ChannelPolicy.Administrators)
        && ElevationType is 1 or 2
        // Never a network (S-1-5-2) token that carries an Administrators group.
        && !Groups.ContainsKey(ChannelPolicy.Network);

    /// <summary>The update peer: SYSTEM at High integrity or above with the updater SID enabled.</summary>
    public bool Updater =>
        Unrestricted && Integrity >= 12288
        && UserSid == "S-1-5-18" && Enabled(ChannelPolicy.UpdaterSid);
}
