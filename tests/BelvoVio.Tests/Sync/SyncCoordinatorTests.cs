using System.Collections.Immutable;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using BelvoVio.Venue.Serving;
using BelvoVio.Venue.Storage;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Tests.Sync;

// The coordinator's refusals over the real transport (a cloud answered in process) and the real store.
public sealed class SyncCoordinatorTests : IDisposable
{
    sealed class Unlimited : IStoreBudget, IStoreReservation
    {
        public ValueTask<IStoreReservation?> ReserveAsync(SaleGeneration sale, long bytes, CancellationToken cancellation) => ValueTask.FromResult<IStoreReservation?>(this);
        public ValueTask CompleteAsync(long retainedBytes) => ValueTask.CompletedTask;
    }

    sealed record Session(SyncScope Scope) : ISyncSession { public bool IsCurrent => true; }

    sealed class Credential : ISyncDeviceCredential { public string ReadCurrent(SyncScope scope) => "tvv_test"; }

    sealed class Cloud(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) => Task.FromResult(answer(request));
    }

    static readonly ServingServerBinding Server = new(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid().ToString("D"));
    static readonly SyncScope Scope = new(Server.VenueId, Server.ServerId, 5, Guid.Parse(Server.CredentialRevision), Guid.NewGuid(), 2);
    static readonly Session Current = new(Scope);
    static readonly byte[] Pdf = [.. "%PDF-1.7 catalogue"u8];
    static readonly string Sha = Convert.ToHexStringLower(SHA256.HashData(Pdf));
    static readonly Guid Item = Guid.NewGuid();

    readonly string root = Directory.CreateTempSubdirectory("belvovio-sync-").FullName;
    readonly SaleKeyHierarchy keys;
    readonly SyncStagingStore staging;

    public SyncCoordinatorTests()
    {
        keys = new SaleKeyHierarchy(Path.Combine(root, "keys"), RandomNumberGenerator.GetBytes(32));
        staging = new SyncStagingStore(new EncryptedSaleStore(Path.Combine(root, "objects"), keys, new Unlimited()));
    }

    public void Dispose()
    {
        keys.Dispose();
        Directory.Delete(root, recursive: true);
    }

    static JsonObject Page(params JsonObject[] entries) => (JsonObject)JsonSerializer.SerializeToNode(new
    {
        v = 2, venueId = Scope.VenueId, venueServerId = Scope.VenueServerId, saleId = 5, credentialRevision = Scope.CredentialRevision,
        assignmentRevision = Scope.AssignmentRevision, generation = Guid.NewGuid(), highWatermark = "3", saleEpoch = "1",
        entries, nextCursor = (string?)null,
    })!;

    static JsonObject Entry(Guid id) => (JsonObject)JsonSerializer.SerializeToNode(new
    {
        representation = new { representationId = id, version = Sha, length = Pdf.Length, mime = "application/pdf", localETag = $"\"sha256-{Sha}\"", cloudETag = "\"c1\"" },
        resource = new { @class = "venue-scoped", saleId = 5, sourceId = 1, context = "catalogue", kind = "catalogue-pdf", rendition = "original" },
        lotId = 1, itemRevision = "1", audience = new { kind = "public-catalogue" },
    })!;

    // A cloud serving one manifest page, authorizations for its item on 127.0.0.1, and the given bytes for it.
    static Cloud Serving(JsonObject page, byte[] bytes, bool checkpoint = true) => new(request =>
    {
        var path = request.RequestUri!.AbsolutePath;
        if (path.EndsWith("/bytes", StringComparison.Ordinal))
        {
            var file = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
            file.Content.Headers.ContentType = new("application/pdf");
            file.Headers.ETag = new("\"c1\"");
            return file;
        }
        var body = path.EndsWith("/manifest", StringComparison.Ordinal) ? page : JsonSerializer.SerializeToNode(new
        {
            representationId = Item, version = Sha, length = Pdf.Length, mime = "application/pdf", cloudETag = "\"c1\"",
            downloadUrl = "https://127.0.0.1/bytes", expiresAt = DateTimeOffset.UtcNow.AddMinutes(2).ToUnixTimeSeconds(),
        })!;
        var reply = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body.ToJsonString(), null, "application/json") };
        reply.Headers.CacheControl = new() { NoStore = true };
        if (checkpoint && path.EndsWith("/manifest", StringComparison.Ordinal)) reply.Headers.Add("X-Venue-Sync-Checkpoint", "k-3");
        return reply;
    });

    (SyncCoordinator, DurableVenueState) Coordinator(Cloud cloud, string name)
    {
        var state = new DurableVenueState(Path.Combine(root, name), staging, new(Server, ServingSyncMode.Operational, 0, 0, ImmutableDictionary<int, long>.Empty,
            ImmutableDictionary<int, long>.Empty, [], [], ImmutableDictionary<string, ServingPublicKey>.Empty, ImmutableDictionary<ServingIdentity, ServingManifestEntry>.Empty));
        var transport = new HttpSyncTransport(cloud, new Uri("https://127.0.0.1:8443"), [new Uri("https://127.0.0.1")], new Credential(), TimeProvider.System);
        return (new SyncCoordinator(new SyncLimits(64, 1000, 16, 1 << 20, 1 << 16), transport, state, transport, staging, TimeProvider.System), state);
    }

    [Fact]
    public async Task BytesNotMatchingTheirHashAreNotHeldAndPagesBreakingTheRulesFailThePass()
    {
        var (coordinator, state) = Coordinator(Serving(Page(Entry(Item)), [.. "%PDF-1.7 catalogUE"u8]), "hash");
        using (state)
        {
            await coordinator.SnapshotAsync(Current);
            var refusal = await Assert.ThrowsAsync<SyncRefusedException>(() => coordinator.DownloadPendingAsync(Current));
            Assert.Equal(DownloadFailure.Hash, refusal.DownloadFailure);
            Assert.Empty((await state.ReadAsync(Scope, default))!.Held);
            Assert.Null(state.ReadHeld(new(5, Item, Sha, "catalogue")));
        }

        // One id listed twice, an unknown field, a final page without its checkpoint: nothing is committed.
        var extra = Page(Entry(Item));
        extra["extra"] = 1;
        foreach (var (page, checkpoint, name) in new[] { (Page(Entry(Item), Entry(Item)), true, "twice"), (extra, true, "extra"), (Page(Entry(Item)), false, "checkpoint") })
        {
            (coordinator, state) = Coordinator(Serving(page, Pdf, checkpoint), name);
            using (state)
            {
                var refusal = await Assert.ThrowsAsync<SyncRefusedException>(() => coordinator.SnapshotAsync(Current));
                Assert.Equal(SyncFailure.SnapshotRefused, refusal.SyncFailure);
                Assert.Null(await state.ReadAsync(Scope, default));
            }
        }
    }
}
