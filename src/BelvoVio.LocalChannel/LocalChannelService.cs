using System.IO.Pipes;
using System.Text.Json;
using BelvoVio.Server.Installation;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelvoVio.LocalChannel;

/// <summary>Serves the role's App and Control pipes, or the role helper's Helper pipe. Each connection is counted by the authority,
/// its peer is classified from the OS facts of the client process, and its session is run frame by
/// frame until it closes. Refusals go to the closed-token trace.</summary>
public sealed class LocalChannelService : BackgroundService
{
    private readonly ChannelRole role;
    private readonly ChannelAuthority authority;
    private readonly Guid committedContext;
    private readonly IChannelOperations operations;
    private readonly IPeerIdentity peers;
    private readonly IInstalledImageTrust trust;
    private readonly IChannelPublisher publisher;
    private readonly DeferredClosedTrace trace;
    private readonly ILogger logger;
    // The pipes served: the role's App and Control pipes unless others are given (the updater's Updater pipe).
    private readonly PipeKind[] kinds;

    public LocalChannelService(ChannelRole role, Guid installationId, Guid committedContext, IChannelOperations operations,
        IPeerIdentity peers, IInstalledImageTrust trust, IChannelPublisher publisher, DeferredClosedTrace trace, ILogger<LocalChannelService> logger,
        params PipeKind[] kinds)
    {
        this.kinds = kinds.Length > 0 ? kinds : [PipeKind.App, PipeKind.Control];
        this.role = role;
        authority = new ChannelAuthority(installationId, TimeProvider.System);
        this.committedContext = committedContext;
        this.operations = operations;
        this.peers = peers;
        this.trust = trust;
        this.publisher = publisher;
        this.trace = trace;
        this.logger = logger;
    }

    /// <summary>The role helper's channel: the Helper pipe named for the App's attempt, each session
    /// bound to that attempt and admitted for that one App process only. Nothing is published: the
    /// App chose the attempt and so knows the name.</summary>
    public LocalChannelService(ChannelRole role, Guid installationId, ProcessFacts app, Guid attempt, IChannelOperations operations,
        IPeerIdentity peers, IInstalledImageTrust trust, DeferredClosedTrace trace, ILogger<LocalChannelService> logger)
        : this(role, installationId, Guid.Empty, operations, peers, trust, null!, trace, logger) => helper = (app, attempt);

    private readonly (ProcessFacts App, Guid Attempt)? helper;

    private IReadOnlyDictionary<PipeKind, PublishedChannel> channels = new Dictionary<PipeKind, PublishedChannel>();
    private IReadOnlyDictionary<PipeKind, NamedPipeServerStream> first = new Dictionary<PipeKind, NamedPipeServerStream>();

    // The pipes are created and published before the service counts as started.
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        trace.Open();
        // The context kept from an earlier run is committed again, so approvals bind to it.
        if (committedContext != Guid.Empty)
            authority.ChangeContext(committedContext);
        channels = helper is { } bound
            ? new Dictionary<PipeKind, PublishedChannel> { [PipeKind.Helper] = new(ChannelPolicy.HelperName(bound.Attempt), authority.InstallationId) }
            : kinds.ToDictionary(kind => kind, kind => new PublishedChannel(
                RoleInstallPolicy.Channel.LocalNamePrefix + role + "." + kind + "." + Guid.NewGuid().ToString("N"), authority.InstallationId));
        first = channels.ToDictionary(channel => channel.Key, channel => Create(channel.Value.Name, channel.Key));
        if (helper is { } app)
        {
            logger.LogInformation("Role helper serving Helper pipe {Helper} for App process {App}", channels[PipeKind.Helper].Name, app.App.Id);
            return base.StartAsync(cancellationToken);
        }
        publisher.Publish(channels);
        logger.LogInformation("Local channel serving {Pipes}", string.Join(", ", channels.Select(c => c.Key + " pipe " + c.Value.Name)));
        return base.StartAsync(cancellationToken);
    }

    protected override Task ExecuteAsync(CancellationToken stoppingToken) =>
        Task.WhenAll(first.Select(pipe => Listen(pipe.Key, channels[pipe.Key].Name, pipe.Value, stoppingToken)));

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        trace.Flush();
    }

    // One pipe instance always waits, so the name stays served while connections are handled.
    private async Task Listen(PipeKind kind, string name, NamedPipeServerStream pipe, CancellationToken stop)
    {
        var served = new List<Task>();
        try
        {
            while (true)
            {
                try { await pipe.WaitForConnectionAsync(stop); }
                catch { await pipe.DisposeAsync(); throw; }
                var (connected, connectedAt, acceptedAt) = (pipe, DateTime.UtcNow.ToFileTimeUtc(), TimeProvider.System.GetTimestamp());
                pipe = Create(name, kind);
                served.RemoveAll(task => task.IsCompleted);
                served.Add(Serve(connected, kind, connectedAt, acceptedAt, stop));
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        finally { await Task.WhenAll(served); }
    }

    // The pipe's access: on Windows its ChannelPolicy ACL (the Helper pipe's for the bound App's logon);
    // elsewhere the socket's file mode, the App and Helper pipes open to every local user (admission
    // picks the App) and the Control pipe to the service's own user.
    private NamedPipeServerStream Create(string name, PipeKind kind)
    {
        if (OperatingSystem.IsWindows())
            return WindowsChannelHost.CreatePipe(name, ChannelPolicy.PipeSddl(role, kind, helper is { } bound ? PeerPolicy.LogonSid(bound.App.Token) : null));
        var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        File.SetUnixFileMode(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name), kind != PipeKind.Control
            ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.OtherRead | UnixFileMode.OtherWrite
            : UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return pipe;
    }

    private async Task Serve(NamedPipeServerStream pipe, PipeKind kind, long connectedAt, long acceptedAt, CancellationToken stop)
    {
        await using var _ = pipe;
        if (!authority.EnterConnection())
        {
            Note(kind, "connections:full");
            return;
        }
        ChannelSession? session = null;
        try
        {
            if (Admit(pipe, kind, connectedAt) is not (ProcessFacts facts, PeerKind peer))
            {
                Note(kind, "peer:refused");
                return;
            }
            session = new ChannelSession(authority, kind, peer, role, facts.Id, () => pipe.IsConnected && Same(facts), helper?.Attempt, acceptedAt);
            using var budget = CancellationTokenSource.CreateLinkedTokenSource(stop);
            budget.CancelAfter(ChannelSession.Budget);
            var handshake = (HandshakeReply)session.Handshake(await ChannelWire.ReadAsync(pipe, budget.Token));
            await ChannelWire.WriteAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(handshake, ChannelJson.Default.HandshakeReply), budget.Token);
            while (true)
            {
                var reply = (EnvelopeReply)await session.Operate(await ChannelWire.ReadAsync(pipe, budget.Token), operations, budget.Token);
                if (reply.Outcome != "ok")
                    Note(kind, session.LastOperation + ":" + reply.Outcome + (session.LastRefusal is { } why ? ":" + why : ""));
                await ChannelWire.WriteAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(reply, ChannelJson.Default.EnvelopeReply), budget.Token);
            }
        }
        catch (ChannelRefusedException refused)
        {
            Note(kind, (session?.LastOperation is { } operation ? operation + ":" : "") + refused.Reason);
        }
        catch (OperationCanceledException) when (!stop.IsCancellationRequested) { Note(kind, "timeout"); }
        // The client closed its end, or the service is stopping.
        catch (Exception failure) when (failure is IOException or OperationCanceledException) { }
        catch (Exception failure) when (failure is not OutOfMemoryException) { Note(kind, ClosedToken.Of(failure)); }
        finally
        {
            session?.Dispose();
            authority.LeaveConnection();
        }
    }

    // The App pipe admits an App; the Helper pipe the bound App alone; the Control pipe the updater or an elevated administrator. Every
    // peer's process must have been created before it connected; unreadable facts admit no one.
    private (ProcessFacts, PeerKind)? Admit(NamedPipeServerStream pipe, PipeKind kind, long connectedAt)
    {
        try
        {
            var facts = peers.Client(pipe);
            PeerKind? peer = kind switch
            {
                _ when !PeerPolicy.PredatesConnection(facts, connectedAt) => null,
                PipeKind.App when PeerPolicy.App(facts, trust) => PeerKind.App,
                PipeKind.Helper when helper is { } bound && PeerPolicy.BoundApp(facts, bound.App, trust) => PeerKind.App,
                PipeKind.Control when facts.Token.Updater && trust.Verify(facts, PeerKind.Updater) => PeerKind.Updater,
                PipeKind.Control when facts.Token.ElevatedAdmin => PeerKind.Admin,
                // The updater's own pipe (open to every local user as the App pipe is): the App's launcher, a
                // medium App token on the launcher's trusted image, or an App.
                PipeKind.Updater when facts.Token.MediumApp && trust.Verify(facts, PeerKind.Launcher) => PeerKind.Launcher,
                PipeKind.Updater when PeerPolicy.App(facts, trust) => PeerKind.App,
                _ => null
            };
            return peer is { } admitted ? (facts, admitted) : null;
        }
        catch (Exception failure) when (failure is not OutOfMemoryException) { return null; }
    }

    // The client is still the live process the session was admitted for.
    private bool Same(ProcessFacts admitted)
    {
        try
        {
            var now = peers.Process(admitted.Id);
            return now.Alive && now.CreationTime == admitted.CreationTime && now.Image == admitted.Image;
        }
        catch (Exception failure) when (failure is not OutOfMemoryException) { return false; }
    }

    private void Note(PipeKind kind, string token) => trace.Record(kind.ToString().ToLowerInvariant() + ":" + token);
}
