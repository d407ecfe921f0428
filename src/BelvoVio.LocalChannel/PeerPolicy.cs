using System.Linq;
namespace BelvoVio.LocalChannel;

/// <summary>The entire OS-fact predicate set. Every overload takes ONLY <see cref="ProcessFacts"/>
/// and <see cref="IInstalledImageTrust"/> so the policy surface physically cannot reach pipe bytes,
/// packet fields, or a sandbox it self-asserted.</summary>
public static class PeerPolicy
{
    /// <summary>The exact no-reuse precondition: the opened pipe handle belongs to a process that
    /// CREATED strictly before the connection attempt. An unknown, equal or later creation time fails.</summary>
    public static bool PredatesConnection(ProcessFacts facts, long connectedFileTime) =>
        facts.CreationTime > 0 && facts.CreationTime < connectedFileTime;

    /// <summary>An App peer: a live process with a medium, unrestricted, interactive token and a
    /// trusted installed image. Administrators membership is not refused; what an administrator App
    /// may do is judged by <see cref="AdministratorApp"/>. A subprocess (<c>--type=</c> on its
    /// command line) is NOT an App no matter how plausible its image path.</summary>
    public static bool App(ProcessFacts facts, IInstalledImageTrust trust) =>
        facts.Alive && facts.Id != 0 && facts.CreationTime > 0
            && facts.Token.MediumApp
            && !facts.CommandLine.Contains("--type=", System.StringComparison.OrdinalIgnoreCase)
            && trust.Verify(facts, PeerKind.App);

    /// <summary>The peer passes the ordinary App test AND is the very App that was bound: the same
    /// pid, creation time, user SID, session and logon session. A different instance of the same
    /// image or the same image in another logon session is refused.</summary>
    public static bool BoundApp(ProcessFacts facts, ProcessFacts bound, IInstalledImageTrust trust) =>
        App(facts, trust)
            && facts.Id == bound.Id && facts.CreationTime == bound.CreationTime
            && facts.Token.UserSid == bound.Token.UserSid
            && facts.Token.SessionId == bound.Token.SessionId
            && LogonSid(facts.Token) == LogonSid(bound.Token);

    /// <summary>An App (see <see cref="App"/>) whose token carries the Administrators group and
    /// which does not run in session 0.</summary>
    public static bool AdministratorApp(ProcessFacts facts, IInstalledImageTrust trust) =>
        App(facts, trust) && facts.Token.HasAdminGroup && facts.Token.SessionId != 0;

    /// <summary>The token's logon session — the enabled group carrying SE_GROUP_LOGON_ID. Two
    /// processes of the same logon share it while a different logon does not. A token without
    /// exactly one such group is refused.</summary>
    public static string LogonSid(TokenFacts token) =>
        token.Groups.SingleOrDefault(x =>
                x.Value is { } a && (a & 0xC0000000u) == 0xC0000000u && (a & 4) != 0).Key
            ?? throw new ChannelRefusedException("refused");
}
