/*
 * Exercises the updater as UpdaterComposition builds it, against temporary directories. The cloud
 * fixture stands in for the service that takes heartbeats and serves releases. InitializeAsync
 * lays out an installed app 1.0.0 and an engine, builds the service provider and starts only the
 * LocalChannelService pipe. Tests then either send requests through fresh ChannelClient
 * connections or resolve singletons such as the heartbeat and start counter directly. The test
 * peer identity and image trust are shared objects whose Uid and Launcher fields the tests flip
 * mid-test to change how each request's caller is judged. Release files written into the fixture
 * are tracked so DisposeAsync can remove them after stopping the pipe.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using BelvoVio.LocalChannel;
using BelvoVio.Server.Core.Security;
using BelvoVio.Server.Core.Hosting;
using BelvoVio.Server.Installation;
using BelvoVio.Server.Stubs;
using BelvoVio.Tests.LocalChannel;
using BelvoVio.Updater;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BelvoVio.Tests.Updater;

// The updater's own pipe and its heartbeat, as the updater's start composes them, the test host playing
// the App and its launcher (a non-root user's process) and the cloud stand-in taking the heartbeats.
[Collection("cloud")]
public sealed class UpdaterPipeTests(CloudFixture cloud) : IAsyncLifetime
{
    /// <summary>
    /// Role data directory: LocalInstallation derives the installation id from it, and the gateway
    /// test writes channel-state.json into it.
    /// </summary>
    private readonly string roleDir = Directory.CreateTempSubdirectory("belvovio-role-").FullName;
    /// <summary>
    /// The updater's own data directory, holding app/&lt;version&gt;, engine/current and whatever
    /// state the heartbeat persists.
    /// </summary>
    private readonly string updaterDir = Directory.CreateTempSubdirectory("belvovio-updater-").FullName;
    /// <summary>
    /// 65534 is a non-root uid; the elevated-peer test sets 0 and restores this value before the
    /// connection closes.
    /// </summary>
    private readonly AsUser peer = new() { Uid = 65534 };
    private readonly LauncherTrust trust = new();
    /// <summary>
    /// Every file Release writes into the fixture's releases folder, deleted again in DisposeAsync.
    /// </summary>
    private readonly List<string> released = [];
    private Guid installation;
    private ServiceProvider? updater;
    private IHostedService? pipe;

    [Fact]
    public async Task TheLauncherReportsAStartAndTheAppReadsTheStatusAndChecksTheFeed()
    {
        // With Launcher set, LauncherTrust admits the caller only when checked as the launcher, so
        // appStarted goes out as the launcher; clearing it makes the next requests pass only as
        // the App.
        trust.Launcher = true;
        Assert.Equal("ok", (await Send("appStarted", new { version = "1.0.0" })).GetProperty("outcome").GetString());
        trust.Launcher = false;
        var status = (await Send("updateStatus", new { })).GetProperty("status");
        Assert.Equal(("1.0.0", "1.0.0", "idle"), (status.GetProperty("appVersion").GetString(), status.GetProperty("engineVersion").GetString(),
            status.GetProperty("state").GetString()));
        // The appStarted call went to the AppStartCounter singleton, so its report now carries
        // version 1.0.0 with one recorded start.
        Assert.Equal(new AppStartReport("1.0.0", 0, 1, 60), updater!.GetRequiredService<AppStartCounter>().Report(null));

        Release("2.0.0");
        Assert.Equal("ok", (await Send("checkNow", new { })).GetProperty("outcome").GetString());
        var cache = updater!.GetRequiredService<UpdateCache>();
        var feed = updater!.GetRequiredService<AppInventoryFeed>();
        // checkNow answers before the download is verified, so this polls up to 100 times at 100
        // ms (about 10 s) until the feed has a latest release whose version and SHA-256 the cache
        // has verified; on timeout the loop just ends and the next assertion fails.
        for (var i = 0; i < 100 && !(feed.Latest is { } latest && await cache.HasVerifiedAsync(latest.Version, latest.Sha256, default)); i++)
            await Task.Delay(100);
        status = (await Send("updateStatus", new { })).GetProperty("status");
        Assert.Equal(("2.0.0", "2.0.0"), (status.GetProperty("appOfferedVersion").GetString(), status.GetProperty("engineOfferedVersion").GetString()));
    }

    [Fact]
    public async Task HeartbeatsAreAcknowledgedInSequenceAndACopiedDeviceIsFlaggedAsAFork()
    {
        var device = cloud.Paired();
        cloud.State.Change(data => data.Devices.Single(d => d.ServerId == device.ServerId).InstallationId = installation);
        var credential = new RoleCredential("VenueDevice " + device.Credential, device.CredentialRevision);
        // One recorded start, which the stored heartbeat reports as starts = 1 below.
        updater!.GetRequiredService<AppStartCounter>().Record("1.0.0", failed: false);
        var heartbeat = updater!.GetRequiredService<UpdaterHeartbeat>();
        var copy = Directory.CreateTempSubdirectory("belvovio-updater-").FullName;
        for (var sequence = 1; sequence <= 3; sequence++)
        {
            // Copied after two acknowledged beats, so the copy's state still ends at sequence 2
            // while the original goes on to 3.
            if (sequence == 3)
                Copy(updaterDir, copy);
            Assert.Equal(("ok", (long)sequence), ((await heartbeat.BeatAsync(credential, default)) is var ack ? (ack.State, ack.Sequence) : default));
        }
        using var operatorApi = new HttpClient { BaseAddress = new Uri(ChannelIdentity.Compiled.ApiOrigin) };
        // The first heartbeat the operator endpoint returns for this installation, expected to be
        // the third one.
        var kept = (await operatorApi.GetFromJsonAsync<JsonElement>($"/operator/updater/heartbeats?installationId={installation}"))[0];
        Assert.Equal(3, kept.GetProperty("sequence").GetInt64());
        Assert.Equal(1, kept.GetProperty("heartbeat").GetProperty("appStarts").GetProperty("starts").GetInt32());

        // A second device from a copy of this one's state, taken before the third heartbeat, sends its own third.
        await using var second = Compose(copy);
        var forked = second.GetRequiredService<UpdaterHeartbeat>();
        // The copy's own third beat reuses a sequence the cloud already holds from the original;
        // the first reply reports forkSuspected and the next beat is refused outright with that
        // reason.
        Assert.Equal("forkSuspected", (await forked.BeatAsync(credential, default)).State);
        Assert.Equal("forkSuspected", (await Assert.ThrowsAsync<UpdateRefused>(() => forked.BeatAsync(credential, default))).Reason);
        Directory.Delete(copy, recursive: true);

        // Linked as a gateway, the role's sealed token is the credential and starts a chain of its own.
        var gateway = await (await operatorApi.PostAsJsonAsync("/operator/gateways", new { installationId = installation })).Content.ReadFromJsonAsync<JsonElement>();
        // The gateway token is sealed with a key-file protector rooted in roleDir under the
        // gateway service name, the form RoleCredential.Read(roleDir, Gateway) expects to unseal.
        File.WriteAllText(Path.Combine(roleDir, "channel-state.json"), JsonSerializer.Serialize(new { contextRevision = Guid.NewGuid(), gatewayId = 1,
            gatewayToken = new MachineSecretEnvelope(new KeyFileProtector(roleDir), RoleInstallPolicy.GatewayServiceName, "gateway-token").Seal(gateway.GetProperty("gatewayToken").GetString()!) }));
        // The gateway credential begins a separate chain, so its first acknowledged sequence is 1
        // even though the device chain reached 3.
        Assert.Equal(("ok", 1L), (await heartbeat.BeatAsync(RoleCredential.Read(roleDir, ChannelRole.Gateway)!, default)) is var linked ? (linked.State, linked.Sequence) : default);
    }

    [Fact]
    public async Task AnElevatedPeerAndAVersionWithLeadingZerosAreRefused()
    {
        // Admitted as the App, the process is found elevated when its request is held to the updater's rules.
        var client = await ChannelClient.Connect(updaterDir, PipeKind.Updater, installation, "venue");
        await using (client)
        {
            peer.Uid = 0;
            var refused = await client.Send("updateStatus", new { });
            Assert.Equal(("refused", "trustRefused"), (refused.GetProperty("outcome").GetString(), refused.GetProperty("status").GetProperty("reason").GetString()));
            peer.Uid = 65534;
        }
        trust.Launcher = true;
        // A version with a leading zero is refused, and the report stays at 0.0.0 with no starts
        // recorded.
        Assert.Equal("refused", (await Send("appStarted", new { version = "01.2.3" })).GetProperty("outcome").GetString());
        Assert.Equal(new AppStartReport("0.0.0", 0, 0, 60), updater!.GetRequiredService<AppStartCounter>().Report(null));
    }

    /// <summary>
    /// A new connection per call, so each request is admitted with the trust and peer settings
    /// current at that moment.
    /// </summary>
    private async Task<JsonElement> Send(string operation, object payload)
    {
        await using var client = await ChannelClient.Connect(updaterDir, PipeKind.Updater, installation, "venue");
        return await client.Send(operation, payload);
    }

    /// <summary>
    /// Both providers share the same peer and trust instances, so flipping their fields affects the
    /// original updater and the forked copy alike.
    /// </summary>
    private ServiceProvider Compose(string dataDir)
    {
        var services = new ServiceCollection().AddLogging();
        services.AddSingleton<IPeerIdentity>(peer).AddSingleton<IInstalledImageTrust>(trust);
        UpdaterComposition.Compose(services, new UpdaterRunArguments(dataDir, ServerRole.Venue, roleDir));
        return services.BuildServiceProvider();
    }

    // The app 1.0.0 installed in its slot and the engine in engine/current (the server assembly of this build: 1.0.0).
    public async Task InitializeAsync()
    {
        installation = LocalInstallation.Id(roleDir);
        Directory.CreateDirectory(Path.Combine(updaterDir, "engine", "current"));
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(updaterDir, "app", "1.0.0")).FullName, "app.bin"), "app");
        // The engine slot holds this build's server assembly, which the first test expects to
        // report as engine version 1.0.0.
        File.Copy(typeof(ServerProgram).Assembly.Location, Path.Combine(updaterDir, "engine", "current", "BelvoVio.Server.dll"));
        updater = Compose(updaterDir);
        // Only the pipe among the hosted services is started; heartbeats and other work are driven
        // directly by the tests.
        pipe = updater.GetServices<IHostedService>().OfType<LocalChannelService>().Single();
        await pipe.StartAsync(default);
    }

    public async Task DisposeAsync()
    {
        // The pipe is stopped before the provider that owns it is disposed.
        await pipe!.StopAsync(default);
        await updater!.DisposeAsync();
        foreach (var path in released)
            File.Delete(path);
        // App releases sit in per-version directories, which are removed whole; engine and updater
        // packages share kind folders, so only their files go.
        foreach (var path in released.Where(p => p.Contains("/app/")).Select(Path.GetDirectoryName))
            Directory.Delete(path!, recursive: true);
        Directory.Delete(roleDir, recursive: true);
        Directory.Delete(updaterDir, recursive: true);
    }

    private static void Copy(string from, string to)
    {
        // Mirrors the tree under the same relative paths, leaving out files ending in .lock.
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".lock")))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(to, Path.GetRelativePath(from, file)))!);
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)));
        }
    }

    // One app file, an engine and an updater package of the version in the stand-in's releases folder.
    private void Release(string version)
    {
        var releases = Path.Combine(cloud.StateDirectory, "releases");
        Directory.CreateDirectory(Path.Combine(releases, "app", version));
        released.Add(Path.Combine(releases, "app", version, "app.bin"));
        // 1024 random bytes as the app file, so each release has a fresh hash.
        File.WriteAllBytes(released[^1], RandomNumberGenerator.GetBytes(1024));
        foreach (var kind in new[] { "engine", "updater" })
        {
            Directory.CreateDirectory(Path.Combine(releases, kind));
            released.Add(Path.Combine(releases, kind, version + ".tar.gz"));
            // Each package is a gzip tar holding one x.dll of 64 random bytes; disposing the
            // TarWriter closes the gzip stream and file.
            using var tar = new TarWriter(new GZipStream(File.Create(released[^1]), CompressionLevel.Fastest));
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "x.dll") { DataStream = new MemoryStream(RandomNumberGenerator.GetBytes(64)) });
        }
    }

    // The test host's image stands for the installed App, and for its launcher while Launcher is set.
    private sealed class LauncherTrust : IInstalledImageTrust
    {
        public bool Launcher;
        /// <summary>
        /// Passes only for this process's own image, and only when the requested kind matches the
        /// flag: launcher checks pass while Launcher is true, all other kinds while it is false.
        /// </summary>
        public bool Verify(ProcessFacts process, PeerKind kind) => process.Image == Environment.ProcessPath && (kind == PeerKind.Launcher) == Launcher;
    }
}
