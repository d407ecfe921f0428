using System.Text.Json;
using BelvoVio.LocalChannel;
using Microsoft.Extensions.Logging;

namespace BelvoVio.Updater;

/// <summary>
/// The operations of the updater's own pipe. Every request is first held to UpdaterPeer.Require with
/// the evidence read again from the OS for the session's process: the App reads updateStatus and asks
/// for checkNow (returnToPreviousGateway is refused: no gateway move exists), the App's launcher
/// reports appStarted / appStartFailed for an app version.
/// </summary>
public sealed class UpdaterChannelOperations(ChannelRole role, IPeerIdentity peers, IInstalledImageTrust trust,
    UpdaterStatusSource status, AppStartCounter starts, UpdateChecks checks, AppInventoryFeed feed, CancellationToken lifetime,
    ILogger<UpdaterChannelOperations> logger) : IChannelOperations
{
    public async Task<OperationResult> ExecuteAsync(string operation, JsonElement payload, ChannelSession session, CancellationToken cancellation)
    {
        try
        {
            UpdaterPeer.Require(Evidence(peers.Process(session.ProcessId), session.Peer, trust), operation);
            switch (operation)
            {
                case "updateStatus":
                    return Answer("ok", await status.ReadAsync(cancellation));
                case "checkNow":
                    logger.LogInformation("Feed check asked for on the updater pipe");
                    // The check runs for the service's lifetime, not the request's: the answer does not wait for it.
                    _ = Checked(checks.CheckNowAsync(lifetime));
                    return Answer("ok", await status.ReadAsync(cancellation));
                case "appStarted" or "appStartFailed":
                    var version = Versions.App(payload.GetProperty("version").GetString()!);
                    starts.Record(version, failed: operation == "appStartFailed");
                    logger.LogInformation("App {Version} {Outcome} (launcher report)", version, operation == "appStarted" ? "started" : "failed to start");
                    return new OperationResult("ok", Channel("reported"));
                default:
                    return Refused(operation, "refused");
            }
        }
        catch (UpdateRefused refused)
        {
            return Refused(operation, refused.Reason);
        }
    }

    private async Task Checked(Task check)
    {
        try
        {
            await check;
            logger.LogInformation("Feed check: app {Version} offered", feed.Latest?.Version ?? "none");
        }
        catch (Exception failure) when (failure is UpdateRefused or HttpRequestException or IOException or OperationCanceledException)
        {
            logger.LogWarning("Feed check failed: {Reason}", failure is UpdateRefused refused ? refused.Reason : failure.GetType().Name);
        }
    }

    /// <summary>The updater's peer evidence taken from the local channel's process and token facts.
    /// The session was admitted only for a process created before it connected, so now stands for the
    /// connection time; the token's session is the process's own.</summary>
    public static UpdaterPeerEvidence Evidence(ProcessFacts facts, PeerKind peer, IInstalledImageTrust trust) => new(
        Interactive: facts.Token.Enabled(ChannelPolicy.Interactive),
        Network: facts.Token.Groups.ContainsKey(ChannelPolicy.Network),
        IntegrityRid: (uint)facts.Token.Integrity,
        Restricted: facts.Token.Restricted || facts.Token.HasRestrictingSids,
        AppContainer: facts.Token.AppContainer,
        AdministratorsEnabledOrDenyOnly: facts.Token.HasAdminGroup,
        TokenSession: (uint)facts.Token.SessionId,
        ProcessSession: (uint)facts.Token.SessionId,
        ProcessCreatedFileTime: (ulong)facts.CreationTime,
        PipeConnectedFileTime: (ulong)DateTime.UtcNow.ToFileTimeUtc(),
        ProcessAlive: facts.Alive,
        AdmittedImageAndSigner: trust.Verify(facts, peer),
        Launcher: peer == PeerKind.Launcher,
        HasElectronTypeArgument: facts.CommandLine.Contains("--type=", StringComparison.OrdinalIgnoreCase));

    private ChannelStatus Channel(string phase) => new(role.ToString().ToLowerInvariant(), phase);

    // The pipe carries the local channel's status shape: the owner pid as unsigned, the observation time as ISO 8601
    // text; the hold, security-fix, installing and failed fields stay in the updater's own status.
    private OperationResult Answer(string outcome, UpdateStatus s) => new(outcome, Channel(s.State))
    {
        Update = new UpdaterChannelStatus(s.AppVersion, s.AppOfferedVersion, s.EngineVersion, s.UpdaterVersion,
            s.EngineOfferedVersion, s.State, s.Reason, (uint?)s.ConflictOwnerPid, s.ObservedUtc.ToString("O")),
    };

    private OperationResult Refused(string operation, string reason) => new("refused", Channel("refused"))
    {
        Update = operation is "updateStatus" or "checkNow"
            ? new UpdaterChannelStatus(null, null, null, null, null, "refused", reason, null, null) : null,
    };
}
