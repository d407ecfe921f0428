/*
 * Drives the helper built by RoleHelperProgram.Compose against a venue role from
 * VenuePairingTests.Venue, both rooted in one temporary data directory. The App's session is
 * opened on the role's App pipe, while requests to the helper go over a pipe named from the
 * attempt id. In the first test the helper relays a bindPair request to the role, and the App then
 * runs checkPair on its own session. The second test meets the refusals in turn: a helper bound to
 * another process, a role with no context, and a role that has stopped. Each outcome is also
 * checked as a token in the helper's trace file.
 */
using System.Diagnostics;
using System.Text.Json;
using BelvoVio.LocalChannel;
using BelvoVio.Server.Core.Hosting;
using BelvoVio.Server.Installation;
using BelvoVio.Tests.Pairing;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelvoVio.Tests.LocalChannel;

// The role helper as its start composes it, in front of a venue role as the server composes it; this
// test process plays the App (uid 65534 to the helper and on the App pipe) and the helper is root
// to the role's Control pipe.
[Collection("cloud")]
public sealed class RoleHelperTests : IDisposable
{
    /// <summary>
    /// Fixed nonce for the refusal cases, where no App session said hello to issue a real one.
    /// </summary>
    private const string AnyNonce = "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=";
    /// <summary>
    /// One temporary directory holds the role's data, the installation id both channels derive from
    /// it and the helper's trace file; Dispose deletes it all.
    /// </summary>
    private readonly string dataDir = Directory.CreateTempSubdirectory("belvovio-helper-").FullName;
    /// <summary>
    /// Names the helper's pipe and is passed to both Compose and Connect, so each Call reaches the
    /// helper of this test instance.
    /// </summary>
    private readonly Guid attempt = Guid.NewGuid();
    private string TracePath => Path.Combine(dataDir, "helper.log");

    public void Dispose() => Directory.Delete(dataDir, recursive: true);

    [Fact]
    public async Task TheAppsBindPairIsRelayedAndItsCheckPairRunsOnTheAppPipe()
    {
        var venueId = Guid.NewGuid();
        var code = await VenuePairingTests.Invite(venueId);
        var role = await VenuePairingTests.Venue.Start(dataDir, venueId);
        // Bound to this process's id, so the sessions this test opens are admitted.
        var helper = await Helper((uint)Environment.ProcessId);

        await using (var app = await role.App())
        {
            // The role issues a binding nonce on hello; the session stays open so the later
            // checkPair runs on the same session the nonce came from.
            var nonce = (await app.Send("hello", new { })).GetProperty("status").GetProperty("bindingNonce").GetString();
            // The helper relays the nonce and operation to the role, which then lets this App
            // session run checkPair.
            Assert.Equal("ok", Outcome(await Call("bindPair", new { bindingNonce = nonce, operation = "checkPair" })));
            var check = await app.Send("checkPair", new { pairingCode = code });
            Assert.Equal(("ok", "awaitingConfirmation"), (Outcome(check), check.GetProperty("status").GetProperty("phase").GetString()));
        }
        // Both stop before the trace is read.
        await helper.StopAsync(default);
        await role.Stop();
        Assert.Contains("bindPair:ok:checkPair", File.ReadAllText(TracePath));
    }

    [Fact]
    public async Task AnotherProcessNoContextAndAGoneControlPipeAreRefused()
    {
        // Started without a venue id, so the role has no context yet; the awaitingContext refusal
        // below depends on it.
        var role = await VenuePairingTests.Venue.Start(dataDir);
        // Bound to another process, the helper admits no session of this one.
        using (var process = Process.Start("sleep", "30"))
        {
            // Bound to the sleep process's id, so this process's connection is refused and Call
            // fails with an IOException.
            var other = await Helper((uint)process.Id);
            await Assert.ThrowsAnyAsync<IOException>(() => Call("setupStatus", new { }));
            await other.StopAsync(default);
            process.Kill();
        }

        // A new helper on the same attempt name, now bound to this process.
        var helper = await Helper((uint)Environment.ProcessId);
        var refused = await Call("bindPair", new { bindingNonce = AnyNonce, operation = "confirmPair" });
        Assert.Equal(("refused", "awaitingContext"), (Outcome(refused), Phase(refused)));
        // Once the role stops, the helper has no Control pipe to open, and the reply turns to
        // degraded.
        await role.Stop();
        var gone = await Call("bindPair", new { bindingNonce = AnyNonce, operation = "checkPair" });
        Assert.Equal(("refused", "degraded"), (Outcome(gone), Phase(gone)));
        await helper.StopAsync(default);

        // Each refusal leaves its own token in the helper trace.
        var trace = File.ReadAllText(TracePath);
        Assert.Contains("helper:peer:refused", trace);
        Assert.Contains("bindPair:noContext:confirmPair", trace);
        Assert.Contains("bindPair:serviceConnect:open:absent", trace);
    }

    private async Task<LocalChannelService> Helper(uint appId)
    {
        // The peer facts report uid 65534 for every connection, which is the App's uid as the
        // helper sees it.
        var peers = new AsUser { Uid = 65534 };
        var trace = new DeferredClosedTrace(new ClosedTokenLog(_ => TracePath, 100), 16);
        var helper = RoleHelperProgram.Compose(ChannelRole.Venue, dataDir, peers.Process(appId), attempt, peers, new Trust(), trace,
            NullLogger<LocalChannelService>.Instance);
        await helper.StartAsync(default);
        return helper;
    }

    private async Task<JsonElement> Call(string operation, object payload)
    {
        // Connects with the installation id derived from the same data directory the role uses.
        await using var client = await ChannelClient.Connect(ChannelPolicy.HelperName(attempt), LocalInstallation.Id(dataDir), "venue", attempt);
        return await client.Send(operation, payload);
    }

    private static string Outcome(JsonElement reply) => reply.GetProperty("outcome").GetString()!;
    private static string? Phase(JsonElement reply) => reply.GetProperty("status").GetProperty("phase").GetString();
}
