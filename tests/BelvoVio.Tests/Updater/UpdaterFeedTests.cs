/*
 * Tests how the updater reads the signed app inventory feed, fills and verifies its cache, and
 * updates itself. Each test publishes release files and tar.gz packages into the cloud fixture's
 * releases folder, which is shared across the collection. `Dispose` deletes those paths again. The
 * feed, cache and self-update pieces are resolved from a full composition or built directly over a
 * `DownloadsOrigin` with a hand-driven `Clock`. Refused checks raise `UpdateRefused`, whose Reason
 * the tests assert.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using BelvoVio.Server.Core.Hosting;
using BelvoVio.Updater;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace BelvoVio.Tests.Updater;

[Collection("cloud")]
public sealed class UpdaterFeedTests(CloudFixture cloud) : IDisposable
{
    private readonly string dataDirectory = Directory.CreateTempSubdirectory("belvovio-updater-").FullName;
    /// <summary>
    /// Every release folder and package path written into the fixture's shared state, so `Dispose`
    /// can remove them.
    /// </summary>
    private readonly List<string> released = [];
    private readonly Clock clock = new();

    [Fact]
    public async Task ACheckFillsTheCacheWithEveryVerifiedFileAndASecondCheckWithinFiveMinutesDoesNothing()
    {
        // Includes a nested path, so the cache has to create subfolders.
        var files = Release("1.0.1", "app.bin", "resources/app.asar");
        var services = new ServiceCollection().AddLogging();
        // The role directory is created inside the data directory, so a single delete cleans up
        // both.
        UpdaterComposition.Compose(services, new UpdaterRunArguments(dataDirectory, ServerRole.Venue, Directory.CreateDirectory(Path.Combine(dataDirectory, "role")).FullName));
        await using var updater = services.BuildServiceProvider();
        var feed = updater.GetRequiredService<AppInventoryFeed>();
        var cache = updater.GetRequiredService<UpdateCache>();

        // The updater's feed job checks at its start.
        var job = updater.GetServices<IHostedService>().OfType<UpdateFeedService>().Single();
        await job.StartAsync(default);
        // Polls every 100 ms, for up to 10 s, until the feed holds an inventory and the cache
        // reports that version and hash as verified.
        for (var waited = 0; feed.Latest is null || !await cache.HasVerifiedAsync("1.0.1", feed.Latest.Sha256, default); waited += 100)
        {
            Assert.True(waited < 10_000, "the start's check did not fill the cache");
            await Task.Delay(100);
        }
        var inventory = feed.Latest;
        Assert.Equal("1.0.1", inventory.Version);
        var folder = cache.FolderOf("1.0.1", inventory.Sha256);
        foreach (var (path, bytes) in files)
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(folder, path)));
        // The inventory document is stored next to the version's folder as <folder>.json, and its
        // SHA-256 is the inventory's Sha256.
        Assert.Equal(inventory.Sha256, Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(folder + ".json"))));

        Release("1.0.2", "app.bin");
        // A forced check within five minutes of the first.
        await updater.GetRequiredService<UpdateChecks>().CheckNowAsync(default);
        // The same inventory instance, and still a single cache folder: 1.0.2 was neither read nor
        // downloaded.
        Assert.Same(inventory, feed.Latest);
        Assert.Single(Directory.GetDirectories(cache.Root));
        await job.StopAsync(default);
    }

    [Fact]
    public async Task UntrustedTamperedMissingAndUndatedFeedsAreRefused()
    {
        using var origin = new DownloadsOrigin(clock);
        var feed = new AppInventoryFeed(origin, UpdaterTrustKeys.CreateDocuments());
        // Built by hand over a single origin so the refusal cases share one cache root.
        var cache = new UpdateCache(dataDirectory, origin);

        // Signed under the pinned kid by a key the build does not trust.
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = "{\"version\":\"1.0.1\"}"u8.ToArray();
        // Signed under the pinned app-inventory kid, but with a fresh key.
        var forged = JsonSerializer.SerializeToUtf8Bytes(new
        {
            kid = UpdaterTrustKeys.AppInventoryKid, purpose = "app-inventory", payload = Convert.ToBase64String(payload),
            signature = Convert.ToBase64String(other.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)),
        });
        Assert.Equal("trustRefused", Assert.Throws<UpdateRefused>(() => feed.Verify(forged)).Reason);

        // A file changed in the releases folder after it was published.
        Release("1.1.0", "app.bin", "lib/core.dll");
        // Read while the files still match, so the signed inventory names the original hashes.
        var tampered = (await feed.ReadAsync(default))!;
        var core = Path.Combine(cloud.StateDirectory, "releases", "app", "1.1.0", "lib", "core.dll");
        var bytes = File.ReadAllBytes(core);
        // Flips every bit of the first byte after publication.
        bytes[0] ^= 0xff;
        File.WriteAllBytes(core, bytes);
        await Refused(tampered);

        // A published file no longer there.
        Release("1.1.1", "app.bin", "lib/core.dll");
        var missing = (await feed.ReadAsync(default))!;
        File.Delete(Path.Combine(cloud.StateDirectory, "releases", "app", "1.1.1", "app.bin"));
        await Refused(missing);
        // Neither refused download left anything in the cache.
        Assert.Empty(Directory.GetFileSystemEntries(cache.Root));

        // A feed answer without Date gives no cloud time.
        using var undated = new DownloadsOrigin(clock, new NoDate(DownloadsOrigin.CreateHandler()));
        var error = await Assert.ThrowsAsync<UpdateRefused>(() => new AppInventoryFeed(undated, UpdaterTrustKeys.CreateDocuments()).ReadAsync(default));
        Assert.Equal("authorityStale", error.Reason);

        async Task Refused(VerifiedAppInventory inventory)
        {
            // Each refused download must also leave the version unverified.
            var refusal = await Assert.ThrowsAsync<UpdateRefused>(() => cache.DownloadAndVerifyAsync(inventory, default));
            Assert.Equal("trustRefused", refusal.Reason);
            Assert.False(await cache.HasVerifiedAsync(inventory.Version, inventory.Sha256, default));
        }
    }

    [Fact]
    public async Task ANewerUpdaterIsAdmittedIntoTheInactiveSlotAndConfirmedAfterItsStart()
    {
        Release("1.2.0", "app.bin");
        var image = RandomNumberGenerator.GetBytes(4096);
        // An updater package for 9.0.0, alongside the 1.2.0 package that `Release` writes. The
        // test expects 9.0.0 to be admitted.
        Package("updater", "9.0.0", ("BelvoVio.Updater.dll", image));
        using var origin = new DownloadsOrigin(clock);
        var inventory = (await new AppInventoryFeed(origin, UpdaterTrustKeys.CreateDocuments()).ReadAsync(default))!;
        var record = new UpdaterServiceRecord(dataDirectory);
        // The running updater is in slot a.
        var running = new UpdaterSlots(dataDirectory, origin, record, Path.Combine(dataDirectory, "updater", "a"));

        await UpdaterSelfUpdate.PrepareAsync(running, inventory, default);
        Assert.Equal(image, File.ReadAllBytes(running.Image("b")));
        // The service record now runs slot b's image, with "revert" to slot a as its failure
        // action.
        Assert.Equal(new UpdaterServiceConfig("b", running.Image("b"), "revert", "a", running.Image("a")), record.Read());
        Assert.Equal("9.0.0", running.PendingVersion);

        // The service manager started slot b: an unhealthy start leaves the revert armed, a healthy one confirms.
        var started = new UpdaterSlots(dataDirectory, origin, record, Path.Combine(dataDirectory, "updater", "b"));
        Assert.True(started.ConfirmPending);
        // A health callback that throws makes the confirmation return false, and the revert stays
        // armed.
        Assert.False(await UpdaterSelfUpdate.ConfirmAsync(started, _ => throw new InvalidOperationException(), default));
        Assert.Equal("revert", record.Read()!.FailureAction);
        Assert.True(await UpdaterSelfUpdate.ConfirmAsync(started, _ => Task.CompletedTask, default));
        // After a healthy start, the failure action is plain "restart" and the revert fields are
        // cleared.
        Assert.Equal(new UpdaterServiceConfig("b", running.Image("b"), "restart", null, null), record.Read());
        Assert.Equal("9.0.0", started.CurrentVersion);
    }

    /// <summary>Puts an app version (random files), an engine and an updater package into the stand-in's releases folder.</summary>
    private Dictionary<string, byte[]> Release(string version, params string[] paths)
    {
        var folder = Path.Combine(cloud.StateDirectory, "releases", "app", version);
        released.Add(folder);
        // Each file gets a random length from 1 to 199,999 bytes; `GetInt32`'s upper bound is
        // exclusive.
        var files = paths.ToDictionary(p => p, _ => RandomNumberGenerator.GetBytes(RandomNumberGenerator.GetInt32(1, 200_000)));
        foreach (var (path, bytes) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllBytes(Path.Combine(folder, path), bytes);
        }
        // Engine and updater packages for the version, each one tar entry of 64 random bytes.
        Package("engine", version, ("BelvoVio.Server.dll", RandomNumberGenerator.GetBytes(64)));
        Package("updater", version, ("BelvoVio.Updater.dll", RandomNumberGenerator.GetBytes(64)));
        return files;
    }

    private void Package(string kind, string version, params (string Name, byte[] Bytes)[] entries)
    {
        var path = Path.Combine(cloud.StateDirectory, "releases", kind, version + ".tar.gz");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        released.Add(path);
        // Using declarations dispose in reverse order, so the tar writer finishes its archive
        // before the gzip stream and file close.
        using var gzip = new GZipStream(File.Create(path), CompressionLevel.Fastest);
        using var tar = new TarWriter(gzip);
        foreach (var (name, bytes) in entries)
            tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, name) { DataStream = new MemoryStream(bytes) });
    }

    public void Dispose()
    {
        foreach (var path in released)
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
            else File.Delete(path);
        Directory.Delete(dataDirectory, recursive: true);
    }

    private sealed class Clock : IBootClock
    {
        /// <summary>
        /// Starts at a nonzero time; `BootId` stays fixed for the instance.
        /// </summary>
        public ulong Milliseconds { get; set; } = 1_000_000;
        public Guid BootId { get; } = Guid.NewGuid();
    }

    private sealed class NoDate(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            // Every response passes through with its Date header removed.
            response.Headers.Date = null;
            return response;
        }
    }
}
