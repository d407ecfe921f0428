/*
 * Tests how device commands travel from the cloud fixture to the updater. `RoleDeviceCommands`
 * fetches with the paired device's credential and fills an `UpdateAuthorityRelay`. A
 * `LocalChannelService` exposes the same relay on the role's Control pipe through
 * `RoleUpdateOperations`. The updater, composed separately over the same role directory, pulls
 * through its `CommandPullService` and records the results in its command ledger. `AsUpdater`
 * makes the test process pass the pipe's check as the updater's process. The relay's `Receive` can
 * also be fed directly, which lets a test send a command signed by an untrusted key.
 */
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using BelvoVio.LocalChannel;
using BelvoVio.Server.Core.Hosting;
using BelvoVio.Server.Installation;
using BelvoVio.Server.Stubs;
using BelvoVio.Tests.LocalChannel;
using BelvoVio.Updater;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelvoVio.Tests.Updater;

// Signed device commands from the cloud stand-in, fetched by the venue role with its device credential, relayed
// on its Control pipe and pulled by the updater as its start composes it.
[Collection("cloud")]
public sealed class UpdaterCommandTests(CloudFixture cloud) : IAsyncLifetime
{
    private readonly string roleDir = Directory.CreateTempSubdirectory("belvovio-role-").FullName;
    private readonly string updaterDir = Directory.CreateTempSubdirectory("belvovio-updater-").FullName;
    /// <summary>
    /// Shared by the fetch and the role channel: what the fetch stores is what the updater pulls.
    /// </summary>
    private readonly UpdateAuthorityRelay relay = new(TimeProvider.System);
    private readonly HttpClient operatorApi = new() { BaseAddress = new Uri(ChannelIdentity.Compiled.ApiOrigin) };
    private Guid installation;
    private LocalChannelService? role;
    private RoleDeviceCommands? fetch;
    private ServiceProvider? updater;

    [Fact]
    public async Task HoldIssuedAtTheCloudReachesTheUpdaterLedgerThroughTheRoleAndReleaseUndoesIt()
    {
        await Issue(new { installationId = installation, operation = "holdUpdates" });
        // The fetch returns 1: the single hold.
        Assert.Equal(1, await fetch!.FetchAsync(default));
        var pulled = await Pull();
        Assert.Empty(pulled.Dropped);
        Assert.True(Ledger().Held);

        await Issue(new { installationId = installation, operation = "releaseHold" });
        // The second fetch returns 2, because the cloud still holds the unexpired hold next to the
        // release.
        Assert.Equal(2, await fetch.FetchAsync(default));
        pulled = await Pull();
        Assert.False(Ledger().Held);
        // The hold was applied as sequence 1 and the release as sequence 2.
        Assert.Equal(2, Ledger().LastAppliedSequence);
        // The hold, relayed again while unexpired, is a replayed sequence.
        Assert.Equal([new DroppedCommand(pulled.Dropped[0].CommandId, 1, "holdUpdates", "authorityStale")], pulled.Dropped);
        // The ledger is persisted at updater/ledger.json under the updater's directory.
        Assert.Contains("\"held\":false", File.ReadAllText(Path.Combine(updaterDir, "updater", "ledger.json")));
    }

    [Fact]
    public async Task CommandsForAnotherInstallationUntrustedOrExpiredAreDroppedAndABudgetOutOfRangeIsRefused()
    {
        // Delivered to this installation but issued for a random one.
        await Issue(new { installationId = Guid.NewGuid(), operation = "holdUpdates", deliverTo = installation });
        // Valid for 2 s. The 3.5 s wait below lets it expire before the pull.
        await Issue(new { installationId = installation, operation = "holdUpdates", validSeconds = 2 });
        Assert.Equal(2, await fetch!.FetchAsync(default));
        await Task.Delay(3500);
        var pulled = await Pull();
        // The expired hold is not relayed; the other installation's is dropped.
        Assert.Equal(["holdUpdates:trustRefused"], pulled.Dropped.Select(d => d.Operation + ":" + d.Reason));
        Assert.False(Ledger().Held);

        using var untrusted = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Signed by a fresh key and pushed straight into the relay, skipping the cloud.
        relay.Receive([Signed(untrusted)], DateTimeOffset.UtcNow);
        // A command that fails its signature check is dropped with no id, sequence or operation.
        Assert.Equal([new DroppedCommand(null, null, null, "trustRefused")], (await Pull()).Dropped);
        // Nothing was applied: the sequence stays at 0.
        Assert.Equal(0, Ledger().LastAppliedSequence);

        // Resolved from the updater, so these calls cross the pipe into the role's
        // `RoleUpdateOperations`.
        var control = updater!.GetRequiredService<IRoleUpdateControl>();
        Assert.Equal("ok", await control.PrepareForUpdateAsync(Guid.NewGuid(), UpdateCoordinator.ApplyBudgetSeconds, [], DateTimeOffset.UtcNow, default));
        // A budget of 3601 s is refused over the channel, while `ApplyBudgetSeconds` is accepted.
        await Assert.ThrowsAsync<ChannelRefusedException>(() => control.PrepareForUpdateAsync(Guid.NewGuid(), 3601, [], DateTimeOffset.UtcNow, default));
        await control.ResumeAsync(default);
    }

    public async Task InitializeAsync()
    {
        installation = LocalInstallation.Id(roleDir);
        var device = cloud.Paired();
        // Binds the paired device to this installation, so its fetch returns commands issued for
        // `installation`.
        cloud.State.Change(data => data.Devices.Single(d => d.ServerId == device.ServerId).InstallationId = installation);
        fetch = new RoleDeviceCommands(() => new AuthenticationHeaderValue("VenueDevice", device.Credential), relay,
            NullLogger<RoleDeviceCommands>.Instance);
        var operations = new RoleChannelOperations(ChannelRole.Venue, roleDir, new KeyFileProtector(roleDir));
        // The role's channel service takes the relay through `RoleUpdateOperations` and publishes
        // its channel file under the role directory.
        role = new LocalChannelService(ChannelRole.Venue, installation, operations.ContextRevision, new RoleUpdateOperations(operations, relay),
            new AsUpdater(), new Trust(), new PublishedChannelFile(roleDir),
            new DeferredClosedTrace(new ClosedTokenLog(_ => Path.Combine(roleDir, "channel.log"), 100), 16), NullLogger<LocalChannelService>.Instance);
        await role.StartAsync(default);
        var services = new ServiceCollection().AddLogging();
        // Composed with the same role directory the role publishes into.
        UpdaterComposition.Compose(services, new UpdaterRunArguments(updaterDir, ServerRole.Venue, roleDir));
        updater = services.BuildServiceProvider();
    }

    public async Task DisposeAsync()
    {
        // The role stops first, then the updater that talks to it, then the fetch.
        await role!.StopAsync(default);
        await updater!.DisposeAsync();
        fetch!.Dispose();
        operatorApi.Dispose();
        Directory.Delete(roleDir, recursive: true);
        Directory.Delete(updaterDir, recursive: true);
    }

    private async Task<PullResult> Pull() =>
        (await updater!.GetServices<IHostedService>().OfType<CommandPullService>().Single().PullOnceAsync(default))!;

    private CommandLedger Ledger() => updater!.GetRequiredService<ICommandLedger>().Read();

    private async Task Issue(object command) =>
        (await operatorApi.PostAsJsonAsync("/operator/device-commands", command)).EnsureSuccessStatusCode();

    private byte[] Signed(ECDsa key)
    {
        // A well-formed hold for this installation at sequence 9 that expires in 5 minutes.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            commandId = Guid.NewGuid(), installationId = installation, commandSequence = 9, issuedUtc = DateTimeOffset.UtcNow,
            notAfterUtc = DateTimeOffset.UtcNow.AddMinutes(5), operation = "holdUpdates",
        });
        // Packed in the same envelope as the cloud's commands, with the pinned device-command kid
        // and a DER-encoded ECDSA P-256 SHA-256 signature.
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            kid = UpdaterTrustKeys.DeviceCommandKid, purpose = "device-command", payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
        });
    }

    // The test host plays the updater's process at the role's Control pipe.
    private sealed class AsUpdater : IPeerIdentity
    {
        /// <summary>
        /// Reads the real operating system credentials of the pipe client or process.
        /// </summary>
        private readonly PeerCredentials os = new();
        public ProcessFacts Client(NamedPipeServerStream pipe) => As(os.Client(pipe));
        public ProcessFacts Process(uint processId) => As(os.Process(processId));
        /// <summary>
        /// Keeps the session id but swaps the token for one built with `updater: true` and 0 as its
        /// first argument.
        /// </summary>
        private static ProcessFacts As(ProcessFacts facts) => facts with { Token = PeerCredentials.Token(0, facts.Token.SessionId, updater: true) };
    }
}
