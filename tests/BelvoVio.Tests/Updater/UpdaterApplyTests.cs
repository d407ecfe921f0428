/*
 * Tests the updater end to end, as `UpdaterComposition.Compose` builds it. The boot clock is
 * swapped for a hand-driven `Clock`, and role control is swapped for `CloudRelay`, which reads
 * commands from the cloud fixture's API with a gateway token. Each test publishes release files
 * into the fixture's shared releases folder and fills the update cache with `Check`. It then posts
 * commands on the operator route with `Issue`, pulls them through the `CommandPullService` and
 * hands the result to `UpdateApplyPath.AfterPullAsync`. Results are read back from the app slots,
 * the engine install state, the running role process and the command ledger. Every path written
 * into the shared fixture is recorded in `released` and deleted in `DisposeAsync`.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using BelvoVio.Server.Core.Hosting;
using BelvoVio.Server.Installation;
using BelvoVio.Updater;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BelvoVio.Tests.Updater;

// App and engine updates through the updater as its start composes it: releases published by the cloud stand-in,
// commands issued at its operator route and read with the installation's gateway token (the role's fetch), the
// role itself a server process started from <data-dir>/engine/current by the service control stand-in.
[Collection("cloud")]
public sealed class UpdaterApplyTests(CloudFixture cloud) : IAsyncLifetime
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets fresh data and role
    /// directories.
    /// </summary>
    private readonly string dataDirectory = Directory.CreateTempSubdirectory("belvovio-updater-").FullName;
    /// <summary>
    /// The installation id is derived from this directory, and the composition receives it as the
    /// role's directory.
    /// </summary>
    private readonly string roleDirectory = Directory.CreateTempSubdirectory("belvovio-role-").FullName;
    private readonly HttpClient operatorApi = new() { BaseAddress = new Uri(ChannelIdentity.Compiled.ApiOrigin) };
    /// <summary>
    /// Release folders and package files written under the fixture's state directory, which other
    /// tests in the "cloud" collection share.
    /// </summary>
    private readonly List<string> released = [];
    /// <summary>
    /// Registered as the `IBootClock`. Tests advance `Milliseconds` to move probation forward
    /// without waiting.
    /// </summary>
    private readonly Clock clock = new();
    /// <summary>
    /// Assigned in `InitializeAsync` before any test body runs.
    /// </summary>
    private ServiceProvider updater = null!;
    private Guid installation;

    private EngineInstall Install => updater.GetRequiredService<EngineInstall>();
    private RoleServiceControl Service => updater.GetRequiredService<RoleServiceControl>();
    private AppSlotFolders Apps => updater.GetRequiredService<AppSlotFolders>();
    private UpdateApplyPath Apply => updater.GetRequiredService<UpdateApplyPath>();

    [Fact]
    public async Task AnAppUpdatePopulatesAndFlipsTheSlotsAndAQuarantineFlipsBack()
    {
        // An app already installed as 2.9.0, so the update has a version to keep as Previous.
        InstalledApp("2.9.0");
        // The engine package here is random bytes labelled 0.9.0. The test asserts only the
        // app-side outcome.
        var files = Release("3.0.0", "0.9.0", Random(100));
        await Check();
        // Sending `updateNow` after the authority gives the outcome "restartPending" rather than a
        // deferred one.
        Assert.Equal("restartPending", await Authorize("3.0.0", updateNow: true));
        Assert.Equal("updateNow", Apply.LastOutcome!.Operation);
        var slots = Apps.Read();
        Assert.Equal(("3.0.0", "2.9.0"), (slots.Current, slots.Previous));
        // The verified cached file is copied into the new slot's folder byte for byte.
        Assert.Equal(files, File.ReadAllBytes(Path.Combine(dataDirectory, "app", "3.0.0", "app.bin")));

        await Issue(new { operation = "quarantineAppVersion", appVersion = "3.0.0", reason = "crashes" });
        // The quarantine needs only a pull and apply, with no new authority.
        await Apply.AfterPullAsync(await Pull(), default);
        slots = Apps.Read();
        // After flipping back, current is 2.9.0 again, no previous remains, and 3.0.0 is recorded
        // as having used its flip-back.
        Assert.Equal(("2.9.0", null, "3.0.0"), (slots.Current, slots.Previous, string.Join(",", slots.FlipBackUsed)));
        Assert.Equal(["2.9.0"], slots.Installed.Select(s => s.Version));
        Assert.False(Directory.Exists(Path.Combine(dataDirectory, "app", "3.0.0")));
    }

    [Fact]
    public async Task AnEngineUpdateIsSwappedInStartedAndCommittedAfterAHealthyProbation()
    {
        InstalledApp("2.9.0");
        // Starts the role from engine/current so the swap has a running process to replace.
        var before = await Service.StartAsync(default);
        // A genuine engine built from the server output, marked 4.0.1 through release.txt.
        Release("4.0.1", "4.0.1", Engine("4.0.1"));
        await Check();
        Assert.Equal("probation", await Authorize("4.0.1"));
        Assert.Equal("4.0.1", File.ReadAllText(Path.Combine(Install.Current, "release.txt")));
        var running = Service.Running()!;
        // A different process id shows the role was restarted, not left running.
        Assert.NotEqual(before.Id, running.Id);
        Assert.Contains(Install.Current, running.CommandLine);

        var probation = updater.GetServices<IHostedService>().OfType<EngineProbationService>().Single();
        // 60 s into probation the engine is still on probation.
        clock.Milliseconds += 60_000;
        Assert.Equal("probation", await probation.CheckOnceAsync(default));
        // A further 121 s, 181 s in all, and the same check commits the engine.
        clock.Milliseconds += 121_000;
        Assert.Equal("committed", await probation.CheckOnceAsync(default));
        Assert.Equal(("4.0.1", "committed"), (Install.Read().RunningVersion, Install.Read().Phase));
    }

    [Fact]
    public async Task AnEngineThatDoesNotStartIsRolledBackToItsPredecessorAndQuarantined()
    {
        InstalledApp("2.9.0");
        await Service.StartAsync(default);
        // The hash of the installed tree, compared after rollback to show the same tree came back.
        var predecessor = Install.CurrentHash;
        // An engine whose server assembly is overwritten with random bytes, so the role process
        // cannot start from it.
        Release("5.0.1", "5.0.1", Engine("5.0.1", broken: true));
        await Check();
        // The apply reports "healthFailed" but leaves the phase at "probation". The rollback
        // happens at the next probation check.
        Assert.Equal("healthFailed", await Authorize("5.0.1"));
        Assert.Equal("probation", Install.Read().Phase);

        clock.Milliseconds += 60_000;
        // After 60 s the check reports "committed": the restored 1.0.0 predecessor is what gets
        // committed.
        Assert.Equal("committed", await updater.GetServices<IHostedService>().OfType<EngineProbationService>().Single().CheckOnceAsync(default));
        var state = Install.Read();
        // 5.0.1 is quarantined and the single rollback is marked as used.
        Assert.Equal(("1.0.0", "5.0.1", true), (state.RunningVersion, string.Join(",", state.QuarantinedVersions), state.RollbackUsed));
        Assert.Equal(predecessor, Install.CurrentHash);
        Assert.Contains(Install.Current, Service.Running()!.CommandLine);

        // The quarantined release is not taken again.
        Assert.Equal("trustRefused", await Authorize("5.0.1"));
    }

    [Fact]
    public async Task ADifferentManifestHashAndAHeldLedgerAreRefused()
    {
        InstalledApp("2.9.0");
        // A valid 6.0.0 release, used later to show that a hold blocks it.
        Release("6.0.0", "0.9.0", Random(100));
        await Check();
        // A cached inventory that names another hash for the engine the feed's manifest signs.
        Package("engine", "6.0.1", Engine("6.0.1"));
        // An inventory for 6.0.2 with fixed 64-character hashes in place of the real ones. It is
        // written straight into the cache, so it never passes through the signed feed.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = "6.0.2", engine = new { version = "6.0.1", sha256 = new string('a', 64), securityFix = false },
            updater = new { version = "6.0.0", sha256 = new string('b', 64), securityFix = false },
            files = new[] { new { path = "app.bin", sha256 = new string('c', 64), length = 1 } },
        });
        var cache = updater.GetRequiredService<UpdateCache>();
        // Uses the cache's own naming: the folder for the version and the payload's SHA-256, plus
        // ".json". The feed test checks the same layout.
        File.WriteAllBytes(cache.FolderOf("6.0.2", Convert.ToHexStringLower(SHA256.HashData(payload))) + ".json", payload);
        // The release plan checks the cached inventory against the engine package and refuses with
        // "trustRefused".
        var refused = await Assert.ThrowsAsync<UpdateRefused>(() => updater.GetRequiredService<ReleasePlans>().ForAsync("6.0.2", default));
        Assert.Equal("trustRefused", refused.Reason);

        await Issue(new { operation = "holdUpdates" });
        // With the ledger held, the authority for 6.0.0 ends as "operatorHold" and the app slots
        // stay on 2.9.0.
        Assert.Equal("operatorHold", await Authorize("6.0.0"));
        Assert.Equal("2.9.0", Apps.Read().Current);
    }

    [Fact]
    public async Task ARetirementRemovesTheLegacyGatewayInstall()
    {
        // The composition registers this port as `LegacyGatewayInstall`, which exposes the folder
        // to remove.
        var legacy = (LegacyGatewayInstall)updater.GetRequiredService<ILegacyRetirementPort>();
        Directory.CreateDirectory(legacy.Folder);
        var migration = Guid.NewGuid();
        await Issue(new { operation = "retireLegacyGateway", migrationId = migration, clinicId = 7, legacyGatewayId = 3, revokedUtc = "2026-01-01T00:00:00Z" });
        await Apply.AfterPullAsync(await Pull(), default);
        Assert.False(Directory.Exists(legacy.Folder));
        var ledger = updater.GetRequiredService<ICommandLedger>().Read();
        // The report carries the migration id from the command, the outcome Finalized and no
        // error.
        Assert.Equal(new LegacyRetirementReport(migration, LegacyRetirementOutcome.Finalized, null), ledger.LastRetirement);
        Assert.Null(ledger.PendingRetirement);
    }

    [Fact]
    public async Task BootRecoveryFinishesAHalfDoneSwapAndStartsTheRoleFromIt()
    {
        // Before any update, the role runs engine 1.0.0 with phase "idle".
        var before = await Service.StartAsync(default);
        var state = Install.Read();
        Assert.Equal(("1.0.0", "idle"), (state.RunningVersion, state.Phase));
        var predecessor = Install.CurrentHash;
        // Captures the predecessor and commits an "applying" state for 1.0.1 that names it.
        // Together these are the state a swap has recorded before its moves.
        await Install.CaptureVerifiedPredecessorAsync(default);
        Install.Commit(state with { HighestAdmittedVersion = "1.0.1", PredecessorVersion = "1.0.0", PredecessorSha256 = predecessor, Phase = "applying" });

        // The swap stopped between its two moves: the new tree staged and journaled, current/ moved out.
        var engine = Path.GetDirectoryName(Install.Current)!;
        EngineInstall.CopyTree(Install.Current, Path.Combine(engine, "incoming"), default);
        File.WriteAllText(Path.Combine(engine, "incoming", "release.txt"), "1.0.1");
        // The journal names the swap and 1.0.1. Its sha256 field is taken as written.
        File.WriteAllText(Path.Combine(engine, "journal.json"), """{"operation":"swap","version":"1.0.1","sha256":"00"}""");
        Directory.Move(Install.Current, Path.Combine(engine, "outgoing"));

        var recovery = (UpdaterBootRecovery)updater.GetRequiredService<IBootRecoveryPlatform>();
        // With current/ missing, incoming/ present and a journal on disk, the recovery port
        // reports that recovery is needed.
        Assert.True(recovery.RecoveryNeeded);
        await updater.GetServices<IHostedService>().OfType<BootRecoveryService>().Single().StartAsync(default);

        Assert.False(recovery.RecoveryNeeded);
        // Only current/ and predecessor/ are left. incoming/ and outgoing/ are gone.
        Assert.Equal(["current", "predecessor"], Directory.GetDirectories(engine).Select(Path.GetFileName).Order());
        Assert.Equal("1.0.1", File.ReadAllText(Path.Combine(Install.Current, "release.txt")));
        state = Install.Read();
        // The finished swap enters probation tied to this boot's id from the hand-driven clock.
        Assert.Equal(("1.0.1", "probation", clock.BootId), (state.RunningVersion, state.Phase, state.ProbationBootId));
        var after = Service.Running()!;
        Assert.NotEqual(before.Id, after.Id);
        Assert.Contains(Install.Current, after.CommandLine);
        // The boot pass file records "ok" as its result.
        Assert.Equal("ok", JsonDocument.Parse(File.ReadAllBytes(recovery.BootPassPath)).RootElement.GetProperty("result").GetString());
    }

    /// <summary>Issues an update authority for the version, due now (the feed's Date counts whole seconds), and with
    /// <paramref name="updateNow"/> the operator's updateNow after it, then pulls and applies; the apply's outcome.</summary>
    private async Task<string> Authorize(string version, bool updateNow = false)
    {
        // Truncates now to a whole second and adds one. For example, 12:00:00.400 becomes
        // 12:00:01, which the format writes with no fraction.
        var notBefore = DateTimeOffset.UtcNow.AddTicks(-(DateTimeOffset.UtcNow.Ticks % TimeSpan.TicksPerSecond)).AddSeconds(1);
        await Issue(new { operation = "updateAuthority", version, notBeforeUtc = notBefore.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), liveWindows = Array.Empty<object>() });
        if (updateNow)
            await Issue(new { operation = "updateNow", version });
        // Waits until 1.1 s past notBefore, so the feed's whole-second Date reads later than
        // notBefore. In the example, that wait lasts until 12:00:02.100. A negative remainder is
        // clamped to zero, because `Task.Delay` throws on negative spans other than -1 ms.
        await Task.Delay(notBefore.AddMilliseconds(1100) - DateTimeOffset.UtcNow is { Ticks: > 0 } wait ? wait : TimeSpan.Zero);
        await Apply.AfterPullAsync(await Pull(), default);
        // Guards against reading an outcome left over from an earlier version.
        Assert.Equal(version, Apply.LastOutcome!.Version);
        return Apply.LastOutcome.Outcome;
    }

    /// <summary>
    /// Runs one pull by hand on the hosted `CommandPullService` instead of waiting for its own
    /// schedule.
    /// </summary>
    private async Task<PullResult> Pull() =>
        (await updater.GetServices<IHostedService>().OfType<CommandPullService>().Single().PullOnceAsync(default))!;

    private async Task Issue(object command)
    {
        var body = JsonSerializer.SerializeToNode(command)!.AsObject();
        // Every command is stamped with this test's installation id, so callers pass only the
        // operation's fields.
        body["installationId"] = installation.ToString("D");
        (await operatorApi.PostAsJsonAsync("/operator/device-commands", body)).EnsureSuccessStatusCode();
    }

    /// <summary>The feed check: the inventory read and its files verified into the cache.</summary>
    private async Task Check()
    {
        // Built by hand from the composed download origin and the build's trust documents.
        // `ReadAsync`'s result is taken as non-null.
        var feed = new AppInventoryFeed(updater.GetRequiredService<DownloadsOrigin>(), UpdaterTrustKeys.CreateDocuments());
        await updater.GetRequiredService<UpdateCache>().DownloadAndVerifyAsync((await feed.ReadAsync(default))!, default);
    }

    private void InstalledApp(string version)
    {
        Directory.CreateDirectory(Path.Combine(dataDirectory, "app", version));
        // Ten random bytes as the installed app's only file.
        File.WriteAllBytes(Path.Combine(dataDirectory, "app", version, "app.bin"), Random(10));
    }

    /// <summary>Publishes an app version (one file, app.bin, returned), its engine package and an updater package.</summary>
    private byte[] Release(string app, string engine, byte[] enginePackage)
    {
        // 5000 random bytes, returned so the test can compare them with the slot copy.
        var bytes = Random(5000);
        var folder = Path.Combine(cloud.StateDirectory, "releases", "app", app);
        Directory.CreateDirectory(folder);
        released.Add(folder);
        File.WriteAllBytes(Path.Combine(folder, "app.bin"), bytes);
        Package("engine", engine, enginePackage);
        // The updater package is filed under the app's version and holds random bytes.
        Package("updater", app, Random(100));
        return bytes;
    }

    private void Package(string kind, string version, byte[] package)
    {
        // Packages sit at releases/<kind>/<version>.tar.gz in the fixture's state directory.
        var path = Path.Combine(cloud.StateDirectory, "releases", kind, version + ".tar.gz");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        released.Add(path);
        File.WriteAllBytes(path, package);
    }

    /// <summary>An engine package: the server as built with a release marker, or a server assembly that cannot start.</summary>
    private static byte[] Engine(string version, bool broken = false)
    {
        var tree = Directory.CreateTempSubdirectory("belvovio-engine-").FullName;
        try
        {
            // Starts from the built server output so the engine can really run as the role.
            EngineInstall.CopyTree(ServerOutput(), tree, default);
            File.WriteAllText(Path.Combine(tree, "release.txt"), version);
            if (broken)
                File.WriteAllBytes(Path.Combine(tree, EngineInstall.ServerAssembly), Random(1000));
            using var package = new MemoryStream();
            // `leaveOpen` keeps the memory stream usable after the gzip stream is disposed. That
            // disposal, which ends the using block, is what flushes the gzip trailer before
            // `ToArray`.
            using (var gzip = new GZipStream(package, CompressionLevel.Fastest, leaveOpen: true))
                TarFile.CreateFromDirectory(tree, gzip, includeBaseDirectory: false);
            return package.ToArray();
        }
        finally
        {
            // The temporary tree is removed even if packaging throws.
            Directory.Delete(tree, recursive: true);
        }
    }

    private static byte[] Random(int length) => RandomNumberGenerator.GetBytes(length);

    /// <summary>The server as built (framework-dependent), the engine a first install puts in engine/current.</summary>
    private static string ServerOutput()
    {
        // Walks up from the test binaries to the folder that holds BelvoVio.sln, then points at
        // its Debug net10.0 output.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "BelvoVio.sln")))
            folder = folder.Parent!;
        return Path.Combine(folder.FullName, "bin", "Debug", "net10.0");
    }

    public async Task InitializeAsync()
    {
        installation = LocalInstallation.Id(roleDirectory);
        // Registers a gateway for the installation. The reply's gatewayToken is what `CloudRelay`
        // later authenticates with.
        var gateway = await (await operatorApi.PostAsJsonAsync("/operator/gateways", new { installationId = installation })).Content.ReadFromJsonAsync<JsonElement>();
        var services = new ServiceCollection().AddLogging();
        UpdaterComposition.Compose(services, new UpdaterRunArguments(dataDirectory, ServerRole.Venue, roleDirectory));
        // Registered after `Compose`, so resolving `IBootClock` and `IRoleUpdateControl` returns
        // these later registrations.
        services.AddSingleton<IBootClock>(clock);
        services.AddSingleton<IRoleUpdateControl>(new CloudRelay(gateway.GetProperty("gatewayToken").GetString()!));
        updater = services.BuildServiceProvider();
        // Runs after the provider is built, because `Install.Current` is resolved from it. It
        // gives engine/current the initial 1.0.0 engine.
        EngineInstall.CopyTree(ServerOutput(), Install.Current, default);
    }

    public async Task DisposeAsync()
    {
        // Stops the role process before the provider and its services are disposed.
        await Service.StopAndWaitForExitAsync(default);
        await updater.DisposeAsync();
        operatorApi.Dispose();
        // Each recorded path is a release folder or a package file, so it is deleted the way that
        // matches.
        foreach (var path in released)
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else File.Delete(path);
        Directory.Delete(dataDirectory, recursive: true);
        Directory.Delete(roleDirectory, recursive: true);
    }

    private sealed class Clock : IBootClock
    {
        /// <summary>
        /// Starts at a nonzero time. BootId stays fixed for the instance, which lets the boot
        /// recovery test compare it with the probation boot id.
        /// </summary>
        public ulong Milliseconds { get; set; } = 1_000_000;
        public Guid BootId { get; } = Guid.NewGuid();
    }

    // The role's relay of its installation's commands, read from the stand-in with the gateway token; the role
    // agrees to every preparation (the role's side of prepareForUpdate and resume is tested with the command pull).
    private sealed class CloudRelay(string token) : IRoleUpdateControl
    {
        private readonly HttpClient client = new() { BaseAddress = new Uri(ChannelIdentity.Compiled.ApiOrigin) };

        public async Task<IReadOnlyList<RelayedCommand>> ReadUpdateAuthorityAsync(CancellationToken ct)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/device-commands");
            request.Headers.Authorization = new AuthenticationHeaderValue("Gateway", token);
            using var response = await client.SendAsync(request, ct);
            var reply = await response.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>(ct);
            // Each command arrives as a base64 string and is decoded into a `RelayedCommand` with
            // 0 as its second argument.
            return [.. reply.GetProperty("commands").EnumerateArray().Select(c => new RelayedCommand(Convert.FromBase64String(c.GetString()!), 0))];
        }

        /// <summary>
        /// Always answers "ok", whatever the budget and live windows.
        /// </summary>
        public Task<string> PrepareForUpdateAsync(Guid attemptId, int applyBudgetSeconds, IReadOnlyList<LiveWindow> windows, DateTimeOffset cloudUtc, CancellationToken ct) =>
            Task.FromResult("ok");

        public Task ResumeAsync(CancellationToken ct) => Task.CompletedTask;
    }
}
