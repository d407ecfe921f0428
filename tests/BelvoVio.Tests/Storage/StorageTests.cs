using System.Collections.Immutable;
using System.Security.Cryptography;
using BelvoVio.Venue.Serving;
using BelvoVio.Venue.Storage;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Tests.Storage;

public sealed class StorageTests : IDisposable
{
    internal sealed class Unlimited : IStoreBudget, IStoreReservation
    {
        public ValueTask<IStoreReservation?> ReserveAsync(SaleGeneration sale, long bytes, CancellationToken cancellation) => ValueTask.FromResult<IStoreReservation?>(this);
        public ValueTask CompleteAsync(long retainedBytes) => ValueTask.CompletedTask;
    }

    internal sealed record Session(SyncScope Scope) : ISyncSession { public bool IsCurrent => true; }

    static readonly ServingServerBinding Server = Serving.SignedServingAuthorityTests.Server;
    static readonly ServingAuthoritySnapshot Initial = new(Server, ServingSyncMode.Operational, 0, 0, ImmutableDictionary<int, long>.Empty,
        ImmutableDictionary<int, long>.Empty, [], [], ImmutableDictionary<string, ServingPublicKey>.Empty, ImmutableDictionary<ServingIdentity, ServingManifestEntry>.Empty);
    static readonly SyncScope Scope = new(Server.VenueId, Server.ServerId, 5, Guid.NewGuid(), Guid.NewGuid());
    internal static readonly Session Current = new(Scope);
    internal static readonly Binding Bound = new(1, Scope.VenueId, Scope.VenueServerId, 5, Scope.CredentialRevision, Scope.AssignmentRevision, Guid.NewGuid(), "0", "2");
    internal static readonly RemovalFence Keep = new(false, []);

    readonly string root = Directory.CreateTempSubdirectory("belvovio-storage-").FullName;
    readonly SaleKeyHierarchy keys;
    readonly EncryptedSaleStore bytes;
    readonly SyncStagingStore staging;

    public StorageTests()
    {
        keys = new SaleKeyHierarchy(Path.Combine(root, "keys"), RandomNumberGenerator.GetBytes(32));
        bytes = new EncryptedSaleStore(Path.Combine(root, "objects"), keys, new Unlimited());
        staging = new SyncStagingStore(bytes);
    }

    public void Dispose()
    {
        keys.Dispose();
        Directory.Delete(root, recursive: true);
    }

    DurableVenueState Open(string name = "state") => new(Path.Combine(root, name), staging, Initial);

    internal static ManifestEntry Entry(byte[] content)
    {
        var sha = Convert.ToHexStringLower(SHA256.HashData(content));
        return new(new Representation(Guid.NewGuid(), sha, content.Length, "video/mp4", $"\"sha256-{sha}\"", "\"c1\""),
            new Resource("venue-scoped", 5, 1, "repository", "scope-video", "original"), 1, "1", new Audience("member-acl", [3, 7], ["vet"]));
    }

    internal static SyncState Sale(long revision, ManifestEntry entry) => new(revision, Bound, SyncPhase.Ready, 0, null, null!,
        ImmutableDictionary<Guid, ManifestEntry>.Empty.Add(entry.Representation.RepresentationId, entry), [], [], [],
        ImmutableDictionary<Guid, long>.Empty, ImmutableDictionary<Guid, ManifestEntry>.Empty, null!);

    [Fact]
    public async Task CommittedSaleAndHeldObjectComeBackThroughTheLogWithATornTailCut()
    {
        var content = RandomNumberGenerator.GetBytes((1 << 20) + 5);
        var entry = Entry(content);
        var id = entry.Representation.RepresentationId;
        using (var state = Open())
        {
            Assert.True(await state.CommitAsync(Current, 0, Sale(1, entry), Keep, default));
            await using var writer = await staging.BeginAsync(Current, Bound, entry, default);
            await writer.WriteAsync(content, default);
            Assert.True(await state.CommitHeldAsync(Current, 1, entry, await writer.SealAsync(default), default));
            Assert.True(state.Store.LogBytes > 48);
        }
        var log = Path.Combine(root, "state", "state.log");
        var committed = new FileInfo(log).Length;
        File.AppendAllText(log, "TVSR torn");
        using (var state = Open())
        {
            Assert.Null(state.StartupReset);
            Assert.Contains(state.StartupEvents, e => e.Code == "store:tail-cut");
            Assert.Equal(committed, new FileInfo(log).Length);
            var sale = (await state.ReadAsync(Scope, default))!;
            Assert.Equal(2L, sale.Revision);
            Assert.Equal([id], sale.Held);
            Assert.Equal(entry.Representation, sale.Entries[id].Representation);
            Assert.Equal([3, 7], sale.Entries[id].Audience.MemberIds.ToArray());
            var stored = state.ReadHeld(new ServingIdentity(5, id, entry.Representation.Version, "repository"))!;
            var read = new List<byte>();
            await foreach (var piece in bytes.ReadAsync(stored, 0, content.Length)) read.AddRange(piece);
            Assert.Equal(content, read);
            // the next record goes where the cut tail was
            Assert.True(await state.CommitAsync(Current, 2, sale with { Revision = 3 }, Keep, default));
        }
        using (var state = Open()) Assert.Equal(3L, (await state.ReadAsync(Scope, default))!.Revision);
    }

    [Fact]
    public async Task DamageThatIsNotATornTailResetsTheStore()
    {
        var entry = Entry([1, 2, 3]);
        // a changed base byte; a changed payload byte of the first log record with a whole record behind it
        foreach (var (name, file, offset, reason) in new[] { ("base", "state.base", 60L, "store:corrupt:base-hash"), ("log", "state.log", 48 + 44 + 1L, "store:corrupt:log-chain") })
        {
            using (var state = Open(name))
                for (var revision = 1; revision <= 3; revision++)
                    Assert.True(await state.CommitAsync(Current, revision - 1, Sale(revision, entry), Keep, default));
            using (var stream = File.Open(Path.Combine(root, name, file), FileMode.Open))
            {
                stream.Position = offset;
                var value = stream.ReadByte();
                stream.Position = offset;
                stream.WriteByte((byte)(value ^ 0xff));
            }
            using (var state = Open(name))
            {
                Assert.Equal(reason, state.StartupReset);
                Assert.Equal("store:reset", state.DegradedReason);
                Assert.Null(await state.ReadAsync(Scope, default));
            }
        }
    }

    [Fact]
    public async Task SaleKeysAreCreatedReopenedAndShredded()
    {
        var directory = Path.Combine(root, "sale-keys");
        var master = RandomNumberGenerator.GetBytes(32);
        SaleGeneration first = new(5, Guid.NewGuid()), second = new(5, Guid.NewGuid());
        byte[] key;
        using (var created = new SaleKeyHierarchy(directory, master))
        {
            key = (await created.GetAsync(first, true, default))!;
            Assert.Equal(32, key.Length);
            await created.GetAsync(second, true, default);
        }
        using (var foreign = new SaleKeyHierarchy(directory, RandomNumberGenerator.GetBytes(32)))
            await Assert.ThrowsAsync<IOException>(async () => await foreign.GetAsync(first, false, default));
        using var reopened = new SaleKeyHierarchy(directory, master);
        Assert.Equal(key, await reopened.GetAsync(first, false, default));
        Assert.Equal(new HashSet<SaleGeneration> { first, second }, reopened.ListGenerations().ToHashSet());
        Assert.Equal([5], reopened.ListKeySales());
        await reopened.ShredAsync([first], [], default);
        Assert.Null(await reopened.GetAsync(first, false, default));
        Assert.NotNull(await reopened.GetAsync(second, false, default));
        // the sale's key-encryption key goes: its remaining generation key can no longer be unwrapped
        await reopened.ShredAsync([], reopened.SaleKeys(5), default);
        Assert.Empty(reopened.ListKeySales());
        await Assert.ThrowsAsync<IOException>(async () => await reopened.GetAsync(second, false, default));
    }

    [Fact]
    public async Task EnsureCurrentMarksNewStoresShardsFlatOnesAndEmptiesUnmarkedOnes()
    {
        string keyRoot = Path.Combine(root, "layout-keys"), dataRoot = Path.Combine(root, "layout-data"), marker = Path.Combine(keyRoot, "layout");
        var files = new StoreFiles();
        Assert.False(StoreLayout.EnsureCurrent(files, keyRoot, dataRoot));
        Assert.Equal("TVK3", File.ReadAllText(marker));

        // a flat (TVK2) store: the generation key and the sale folder sit in their roots
        var master = RandomNumberGenerator.GetBytes(32);
        var sale = new SaleGeneration(5, Guid.NewGuid());
        byte[] key;
        using (var hierarchy = new SaleKeyHierarchy(keyRoot, master)) key = (await hierarchy.GetAsync(sale, true, default))!;
        var name = $"5_{sale.Generation:N}";
        var shard = "x" + name[2..4];
        File.Move(Path.Combine(keyRoot, shard, name + ".key"), Path.Combine(keyRoot, name + ".key"));
        // a predecessor's flat key is the generation's key before the layout moves it, not a new one
        using (var hierarchy = new SaleKeyHierarchy(keyRoot, master)) Assert.Equal(key, await hierarchy.GetAsync(sale, true, default));
        Directory.CreateDirectory(Path.Combine(dataRoot, name));
        File.WriteAllText(marker, "TVK2");
        Assert.False(StoreLayout.EnsureCurrent(files, keyRoot, dataRoot));
        Assert.Equal("TVK3", File.ReadAllText(marker));
        Assert.True(Directory.Exists(Path.Combine(dataRoot, shard, name)));
        using (var hierarchy = new SaleKeyHierarchy(keyRoot, master)) Assert.Equal(key, await hierarchy.GetAsync(sale, false, default));

        // without a marker nothing in the roots is trusted
        File.Delete(marker);
        Assert.True(StoreLayout.EnsureCurrent(files, keyRoot, dataRoot));
        Assert.Equal(["layout"], Directory.EnumerateFileSystemEntries(keyRoot).Select(Path.GetFileName));
        Assert.Empty(Directory.EnumerateFileSystemEntries(dataRoot));
    }
}
