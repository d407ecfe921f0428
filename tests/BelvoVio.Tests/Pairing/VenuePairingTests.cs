/*
 * Runs the venue role's pairing through its local channel. The Venue class builds
 * RoleChannelOperations, VenuePairing and LocalChannelService over one data directory, and it
 * sends each request on the App or Control pipe as a chosen uid. Invitations are created over HTTP
 * on the cloud API, and the cloud's state is read back to check what it recorded. Pairing goes
 * hello on the App pipe, then authorizePair as root on the Control pipe with the App's nonce, then
 * checkPair or confirmPair on the App session. The first test restarts on the same directory to
 * show the enrollment persists; the second refuses three kinds of code without enrolling.
 */
using System.Net.Http.Json;
using System.Text.Json;
using BelvoVio.LocalChannel;
using BelvoVio.Server.Core.Hosting;
using BelvoVio.Server.Core.Logging;
using BelvoVio.Server.Installation;
using BelvoVio.Server.Stubs;
using BelvoVio.Tests.LocalChannel;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelvoVio.Tests.Pairing;

// The venue role's pairing as the server composes it, on its served pipes, against the cloud stand-in.
[Collection("cloud")]
public sealed class VenuePairingTests(CloudFixture cloud) : IDisposable
{
    /// <summary>
    /// The uids the peer facts report: Root for the administrator on the Control pipe, Nobody for
    /// the App.
    /// </summary>
    private const uint Root = 0, Nobody = 65534;
    private readonly string root = Directory.CreateTempSubdirectory("belvovio-venue-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task AVenuePairsOnItsChannelAndStaysEnrolledAcrossARestart()
    {
        var (venueId, dataDir) = (Guid.NewGuid(), Path.Combine(root, "a"));
        var code = await Invite(venueId);
        var server = await Venue.Start(dataDir);
        // Sets the venue context as root on the Control pipe, the same step Start takes when given
        // a venue id.
        Assert.Equal("ok", Outcome(await server.Call(PipeKind.Control, Root, "setContext", new { venueId })));

        var check = await server.Bound("checkPair", new { pairingCode = code });
        var held = Status(check);
        Assert.Equal(("ok", "awaitingConfirmation"), (Outcome(check), Text(held, "phase")));
        // These are the names Invite posted for the invitation.
        Assert.Equal(("Harbour Clinic", "Harbour Vets", "front-desk"), (Text(held, "venueName"), Text(held, "companyName"), Text(held, "serverName")));
        // The reservation must still have more than a minute to run.
        Assert.True(held.GetProperty("reservationExpiresUtc").GetDateTime() > DateTime.UtcNow.AddMinutes(1));
        var pairingId = held.GetProperty("pairingId").GetGuid();
        var confirm = await server.Bound("confirmPair", new { pairingId });
        Assert.Equal(("ok", "enrolled"), (Outcome(confirm), Text(Status(confirm), "phase")));
        var device = cloud.State.Read(data => data.Devices.Single(d => d.PairingId == pairingId));
        // The redactor shows a credential as four asterisks and its last four characters, so one
        // ending in wxyz reads as ****wxyz.
        var masked = "****" + device.Credential[^4..];
        Assert.True(server.Pairing.Enrolled.IsCompleted);
        Assert.Equal(masked, server.Redactor.Redact(device.Credential));
        await server.Stop();

        // A new start reads the enrollment back from <data-dir>/pairing and masks its credential at once.
        server = await Venue.Start(dataDir);
        // status needs no binding, so it runs straight on the App pipe as Nobody.
        var status = Status(await server.Call(PipeKind.App, Nobody, "status", new { }));
        Assert.Equal(("enrolled", pairingId, venueId, device.ServerId),
            (Text(status, "phase"), Id(status, "pairingId"), Id(status, "venueId"), Id(status, "venueServerId")));
        // After enrollment, the revision and the epoch are both the device's credential revision.
        Assert.Equal((device.CredentialRevision, device.CredentialRevision), (Id(status, "credentialRevision"), Id(status, "enrollmentEpoch")));
        Assert.Equal(masked, server.Redactor.Redact(device.Credential));
        await server.Stop();
        // Both starts write to channel.log in the same data directory, so the first run's confirm
        // token is still found after the second run stops.
        Assert.Contains("confirmPair:enrolled", File.ReadAllText(server.TracePath));
        // Neither run may have written the credential's last 43 characters to the trace.
        Assert.DoesNotContain(device.Credential[^43..], File.ReadAllText(server.TracePath));
    }

    [Fact]
    public async Task WrongReusedAndOtherVenueCodesAreRefusedWithoutAnEnrollment()
    {
        var venueId = Guid.NewGuid();
        var used = await Invite(venueId);
        // Directory a pairs with the invitation, which leaves that code used.
        var first = await Venue.Start(Path.Combine(root, "a"), venueId);
        var pairingId = Status(await first.Bound("checkPair", new { pairingCode = used })).GetProperty("pairingId").GetGuid();
        Assert.Equal("ok", Outcome(await first.Bound("confirmPair", new { pairingId })));
        await first.Stop();

        // A fresh directory b for the same venue, so it starts unenrolled.
        var server = await Venue.Start(Path.Combine(root, "b"), venueId);
        Assert.Equal("refused", Outcome(await server.Bound("checkPair", new { pairingCode = "0000000000000000000A" })));
        // The first server already confirmed this code, so checking it again is refused.
        Assert.Equal("refused", Outcome(await server.Bound("checkPair", new { pairingCode = used })));
        // An invitation for another venue checks out, but is never confirmed for this context.
        var other = Status(await server.Bound("checkPair", new { pairingCode = await Invite(Guid.NewGuid()) }));
        Assert.Equal("awaitingConfirmation", Text(other, "phase"));
        // The confirm is refused for this venue's context, and the cloud has bound no server to
        // that invitation.
        Assert.Equal("refused", Outcome(await server.Bound("confirmPair", new { pairingId = Id(other, "pairingId") })));
        Assert.Null(cloud.State.Read(data => data.Invitations.Single(i => i.PairingId == Id(other, "pairingId")).ServerId));
        Assert.Equal("awaitingInvitation", Text(Status(await server.Call(PipeKind.App, Nobody, "status", new { })), "phase"));
        Assert.False(server.Pairing.Enrolled.IsCompleted);
        // Nothing was written under b's pairing folder.
        Assert.False(File.Exists(Path.Combine(root, "b", "pairing", "enrollment.protected")));
        await server.Stop();
        // The trace names the reason for each refusal.
        var trace = File.ReadAllText(server.TracePath);
        Assert.Contains("checkPair:refused:checkRejected", trace);
        Assert.Contains("confirmPair:refused:venueMismatch", trace);
    }

    internal static async Task<string> Invite(Guid venueId)
    {
        using var http = new HttpClient();
        // Creates an invitation on the operator route of the compiled API origin and returns the
        // code from the reply.
        var reply = await http.PostAsJsonAsync(ChannelIdentity.Compiled.ApiOrigin + "/operator/invitations",
            new { venueId, venueName = "Harbour Clinic", companyName = "Harbour Vets", serverName = "front-desk" });
        return (await reply.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString()!;
    }

    private static string Outcome(JsonElement reply) => reply.GetProperty("outcome").GetString()!;
    private static JsonElement Status(JsonElement reply) => reply.GetProperty("status");
    private static string? Text(JsonElement status, string name) => status.GetProperty(name).GetString();
    private static Guid Id(JsonElement status, string name) => status.GetProperty(name).GetGuid();

    // The venue role as ServerProgram composes it, with the Linux peer facts of the uid the test plays.
    internal sealed class Venue
    {
        /// <summary>
        /// Peer facts shared by every connection; Call, App and Bound set Uid just before
        /// connecting, so each request's uid is whatever was set last.
        /// </summary>
        private readonly AsUser peers = new();
        private readonly string dataDir;
        private readonly Guid installation;
        private readonly RoleChannelOperations role;
        private readonly LocalChannelService channel;

        private Venue(string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            this.dataDir = dataDir;
            // Installation id derived from the data directory; RoleHelperTests derives it the same
            // way when it connects to the helper.
            installation = LocalInstallation.Id(dataDir);
            // One key-file protector serves both the role operations and the pairing.
            var protector = new KeyFileProtector(dataDir);
            role = new RoleChannelOperations(ChannelRole.Venue, dataDir, protector);
            var trace = new DeferredClosedTrace(new ClosedTokenLog(_ => TracePath, 1000), 64);
            Pairing = new VenuePairing(dataDir, installation, role, protector, trace, Redactor);
            channel = new LocalChannelService(ChannelRole.Venue, installation, role.ContextRevision, Pairing.Operations, peers,
                new Trust(), new PublishedChannelFile(dataDir), trace, NullLogger<LocalChannelService>.Instance);
        }

        public SecretRedactor Redactor { get; } = new();
        public VenuePairing Pairing { get; }
        public string TracePath => Path.Combine(dataDir, "channel.log");

        public static async Task<Venue> Start(string dataDir, Guid? venueId = null)
        {
            var venue = new Venue(dataDir);
            await venue.channel.StartAsync(default);
            // With a venue id, the context is set as root on the Control pipe before the Venue is
            // returned.
            if (venueId is { } id)
                Assert.Equal("ok", Outcome(await venue.Call(PipeKind.Control, Root, "setContext", new { venueId = id })));
            return venue;
        }

        public async Task Stop()
        {
            // The channel stops before the pairing is disposed.
            await channel.StopAsync(default);
            Pairing.Dispose();
        }

        public async Task<JsonElement> Call(PipeKind kind, uint uid, string operation, object payload)
        {
            // Set before connecting; App switches back to Root right after its connect, which
            // relies on the uid being taken at connect time.
            peers.Uid = uid;
            await using var client = await ChannelClient.Connect(dataDir, kind, installation, "venue");
            return await client.Send(operation, payload);
        }

        // The App's session on the App pipe, kept open; the peer facts then play root again (the administrator, the role helper).
        public async Task<ChannelClient> App()
        {
            peers.Uid = Nobody;
            var app = await ChannelClient.Connect(dataDir, PipeKind.App, installation, "venue");
            peers.Uid = Root;
            return app;
        }

        // The App says hello, the administrator approves its nonce for the committed context, then the App runs the operation.
        public async Task<JsonElement> Bound(string operation, object payload)
        {
            peers.Uid = Nobody;
            await using var app = await ChannelClient.Connect(dataDir, PipeKind.App, installation, "venue");
            // hello on the App session yields the nonce the administrator must approve.
            var nonce = Status(await app.Send("hello", new { })).GetProperty("bindingNonce").GetString();
            // Approval carries a fresh authorization id, this process's id as the App process, the
            // nonce, the role's current context revision and the operation to allow.
            Assert.Equal("ok", Outcome(await Call(PipeKind.Control, Root, "authorizePair", new
            {
                authorizationId = Guid.NewGuid(), appProcessId = Environment.ProcessId, bindingNonce = nonce, contextRevision = role.ContextRevision, operation
            })));
            // The approved operation runs on the same App session that said hello.
            return await app.Send(operation, payload);
        }
    }
}
