/*
 * Runs the real LocalChannelService for the gateway role on named pipes, using a temporary data
 * directory that Dispose deletes. Start builds the operations, a trace that writes channel.log,
 * and a PublishedChannelFile. ChannelClient later reads that file to find each pipe's name. Every
 * connection goes through the one shared AsUser, whose Uid Connect sets just before connecting.
 * That is how a test switches between administrator and App. The first test links a gateway,
 * restarts the service and checks the link and the sealed token. The second test checks that
 * refusals leave the expected lines in channel.log.
 */
using System.Text.Json;
using BelvoVio.LocalChannel;
using BelvoVio.Server.Core.Security;
using BelvoVio.Server.Stubs;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelvoVio.Tests.LocalChannel;

// The gateway role's channel as the server serves it: real pipes, the Linux peer facts with the uid
// the test plays (root for the administrator, 65534 for the App).
public sealed class LocalChannelServiceTests : IDisposable
{
    /// <summary>
    /// Root is served on Control and refused on App, Nobody the other way round, as the refusal
    /// test asserts.
    /// </summary>
    private const uint Root = 0, Nobody = 65534;
    private const string GatewayToken = "tvg_0123456789abcdefghijklmnopqrstuvwxyzABCDEFG";
    private readonly string dataDir = Path.Combine(Path.GetTempPath(), "belvovio-channel-" + Guid.NewGuid().ToString("N"));
    private readonly Guid installation = Guid.NewGuid();
    private readonly AsUser peers = new();

    [Fact]
    public async Task GatewayLinksThroughTheServedPipesAndKeepsItAcrossARestart()
    {
        var service = await Start();
        // A committed context alone leaves the gateway in awaitingLink; the phase changes only
        // once an App links.
        Assert.Equal("awaitingLink", Status(await Call(PipeKind.Control, Root, "setContext", new { clinicId = 42 })).GetProperty("phase").GetString());
        Assert.Equal("ok", await Link(7));
        await service.StopAsync(default);

        // The second service reads the same data directory, so the linked phase and gatewayId 7
        // seen below come from what the first service stored.
        service = await Start();
        var status = Status(await Call(PipeKind.App, Nobody, "status", new { }));
        Assert.Equal(("linked", 7), (status.GetProperty("phase").GetString(), status.GetProperty("gatewayId").GetInt32()));
        // The stored token must not contain the plain GatewayToken, yet a fresh KeyFileProtector
        // over the same directory, with the same two labels, opens it back to the original.
        var sealedToken = State().GetProperty("gatewayToken").GetString()!;
        Assert.DoesNotContain(GatewayToken, sealedToken);
        Assert.Equal(GatewayToken, new MachineSecretEnvelope(new KeyFileProtector(dataDir), "BelvoVioGateway", "gateway-token").Open(sealedToken));
        // The kept context is committed again: a new approval for it is accepted.
        Assert.Equal("ok", await Link(8));
        await service.StopAsync(default);
    }

    [Fact]
    public async Task RefusalsCloseTheSessionOrAnswerRefusedAndAreTraced()
    {
        var service = await Start();
        await Call(PipeKind.Control, Root, "setContext", new { clinicId = 42 });

        await using (var app = await Connect(PipeKind.App, Nobody))
        {
            await app.Send("hello", new { });
            // Linking without an administrator approval closes the session instead of answering,
            // so the send fails with an IOException; the first expected trace line records it as
            // noApproval.
            await Assert.ThrowsAnyAsync<IOException>(() => app.Send("linkGateway", new { gatewayId = 7, gatewayToken = GatewayToken }));
        }
        // Wrong uid for the pipe kind: the connection is refused at the peer check and the
        // handshake read fails.
        await Assert.ThrowsAnyAsync<IOException>(() => Connect(PipeKind.Control, Nobody));
        await Assert.ThrowsAnyAsync<IOException>(() => Connect(PipeKind.App, Root));
        // The approval carries a newly generated revision rather than the committed one, so it is
        // refused and traced as revisionStale.
        Assert.Equal("refused", Outcome(await Call(PipeKind.Control, Root, "authorizePair", Approval("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=", Guid.NewGuid()))));
        Assert.Equal("refused", Outcome(await Call(PipeKind.Control, Root, "setIngressMode", new { mode = "off", proofCallingAe = "AE1" })));
        await service.StopAsync(default);

        // Each log line has a prefix ending in " - "; cutting after it leaves just the tokens,
        // compared in the order the refusals happened, and the file is read only once the service
        // has stopped.
        Assert.Equal(
            ["app:linkGateway:op:approvalNotBurned:burn:noApproval", "control:peer:refused", "app:peer:refused",
             "control:authorizePair:refused:authorize:revisionStale", "control:setIngressMode:refused"],
            File.ReadAllLines(Path.Combine(dataDir, "channel.log")).Select(line => line[(line.IndexOf(" - ") + 3)..]));
    }

    public void Dispose() => Directory.Delete(dataDir, recursive: true);

    private async Task<LocalChannelService> Start()
    {
        var operations = new RoleChannelOperations(ChannelRole.Gateway, dataDir, new KeyFileProtector(dataDir));
        var trace = new DeferredClosedTrace(new ClosedTokenLog(_ => Path.Combine(dataDir, "channel.log"), 100), 16);
        // The PublishedChannelFile writes channel.json in dataDir, which ChannelClient.Connect
        // reads to learn each pipe's name.
        var service = new LocalChannelService(ChannelRole.Gateway, installation, operations.ContextRevision, operations, peers,
            new Trust(), new PublishedChannelFile(dataDir), trace, NullLogger<LocalChannelService>.Instance);
        await service.StartAsync(default);
        return service;
    }

    // The App says hello, the administrator approves its nonce for the committed context, then the App links.
    private async Task<string> Link(int gatewayId)
    {
        // The App connection stays open across the approval because the approval names the binding
        // nonce of this very session.
        await using var app = await Connect(PipeKind.App, Nobody);
        var nonce = Status(await app.Send("hello", new { })).GetProperty("bindingNonce").GetString()!;
        // The approval must carry both the nonce from hello and the contextRevision currently
        // stored in channel-state.json; with either one stale, authorizePair answers refused.
        Assert.Equal("ok", Outcome(await Call(PipeKind.Control, Root, "authorizePair", Approval(nonce, State().GetProperty("contextRevision").GetGuid()))));
        return Outcome(await app.Send("linkGateway", new { gatewayId, gatewayToken = GatewayToken }));
    }

    /// <summary>
    /// appProcessId is the test host's own pid because the App client runs inside this process.
    /// </summary>
    private static object Approval(string nonce, Guid revision) => new
    {
        authorizationId = Guid.NewGuid(), appProcessId = Environment.ProcessId, bindingNonce = nonce, contextRevision = revision, operation = "linkGateway"
    };

    /// <summary>
    /// Reads channel-state.json afresh on each call, so it sees what the service wrote most
    /// recently.
    /// </summary>
    private JsonElement State() => JsonDocument.Parse(File.ReadAllText(Path.Combine(dataDir, "channel-state.json"))).RootElement;
    private static string Outcome(JsonElement reply) => reply.GetProperty("outcome").GetString()!;
    private static JsonElement Status(JsonElement reply) => reply.GetProperty("status");

    /// <summary>
    /// One connection per call, disposed once the reply is read.
    /// </summary>
    private async Task<JsonElement> Call(PipeKind kind, uint uid, string operation, object payload)
    {
        await using var client = await Connect(kind, uid);
        return await client.Send(operation, payload);
    }

    // Connects to the published pipe as the given uid and shakes hands.
    private Task<ChannelClient> Connect(PipeKind kind, uint uid)
    {
        // AsUser is shared by all connections, so the uid set here is the one the server reports
        // for the connection made next; the tests only ever connect one at a time.
        peers.Uid = uid;
        return ChannelClient.Connect(dataDir, kind, installation, "gateway");
    }
}
