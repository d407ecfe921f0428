using System.Collections.Immutable;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using BelvoVio.Venue.Serving;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Tests.Sync;

public sealed class AuthorityFeedReaderTests
{
    sealed class Feed(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler, ISyncDeviceCredential, ITrustedServingClock
    {
        public readonly List<HttpRequestMessage> Requests = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            Requests.Add(request);
            return Task.FromResult(answer(request));
        }
        public string ReadCurrent(SyncScope scope) => "tvv_device.token";
        public ServingClockSample? ReadCurrent() => new(Now - 500, Now + 500, 100_000);
    }

    static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    [Fact]
    public async Task SnapshotPageFoldsIntoACompleteResult()
    {
        var scope = new SyncScope(Guid.NewGuid(), Guid.NewGuid(), 5, Guid.NewGuid(), Guid.NewGuid());
        var server = new ServingServerBinding(scope.VenueId, scope.VenueServerId, scope.CredentialRevision.ToString("D"));
        var sid = Guid.NewGuid();
        var body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            v = 1, deployment = "belvovio", venueId = scope.VenueId.ToString("D"), venueServerId = scope.VenueServerId.ToString("D"),
            credentialRevision = scope.CredentialRevision.ToString("D"), generation = Guid.NewGuid().ToString("D"),
            highWatermark = "10", authorityTime = Now / 1000 - 2, saleEpochs = new[] { new { saleId = 5, saleEpoch = "2" } },
            nextCursor = (string?)null, memberEpochDefault = "0",
            items = new object[]
            {
                new { kind = "member-epoch", memberId = 7, memberEpoch = "3" },
                new { kind = "session-revoked", sid = sid.ToString("D"), retainUntil = Now / 1000 + 3600 },
                new { kind = "kid-revoked", kid = "old" },
            },
        });
        var feed = new Feed(_ =>
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) };
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            response.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            response.Headers.Add("X-Venue-Authority-Checkpoint", "cp-1");
            return response;
        });
        var origin = new Uri("https://127.0.0.1/");
        using var transport = new HttpSyncTransport(feed, origin, [origin], feed, TimeProvider.System);
        var retained = new ServingAuthoritySnapshot(server, ServingSyncMode.Serving, 0, 0, ImmutableDictionary<int, long>.Empty,
            ImmutableDictionary<int, long>.Empty, [], [], ImmutableDictionary<string, ServingPublicKey>.Empty,
            ImmutableDictionary<ServingIdentity, ServingManifestEntry>.Empty);
        var reader = new AuthorityFeedReader(transport, scope, "belvovio", () => retained, feed);

        var result = await reader.ReadCompleteAsync(new AuthorityPollState(1, server, true, null), default);

        var complete = Assert.IsType<AuthorityChangesResult.Complete>(result);
        Assert.Equal("cp-1", complete.Checkpoint);
        var snapshot = complete.Snapshot;
        Assert.Equal(ServingSyncMode.Operational, snapshot.Mode);
        Assert.Equal(3, snapshot.MemberEpochs[7]);
        Assert.Equal([sid], snapshot.RevokedSessions);
        Assert.Equal(["old"], snapshot.CompromisedKids);
        Assert.Equal(2, snapshot.SaleEpochs[5]);
        Assert.Equal(10, snapshot.AuthorityHighWatermark);
        Assert.Equal(100_000, snapshot.AuthorityWatermarkMonotonicMilliseconds);
        var request = Assert.Single(feed.Requests);
        Assert.Equal("/api/venue-authority/snapshot", request.RequestUri!.AbsolutePath);
        Assert.Equal("VenueDevice tvv_device.token", request.Headers.Authorization!.ToString());
    }
}
