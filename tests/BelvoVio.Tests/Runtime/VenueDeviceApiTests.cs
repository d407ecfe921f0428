/*
 * Drives the venue's device API clients (the desired-state poller, the heartbeat sender and the
 * lot telemetry sender) against an in-process HTTP handler. The handler records each request with
 * its body and answers through a function that each test supplies. Each test wraps a Cloud in
 * VenueDeviceApi through Api(), steps a client, then checks the delay it returns and what the
 * handler recorded. A temporary directory per test instance holds the heartbeat sequence file and
 * is deleted in Dispose. DesiredState builds a fresh v2 document, which tests send as is or alter
 * to provoke a refusal.
 */
using System.Collections.Immutable;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BelvoVio.Venue.Runtime;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Tests.Runtime;

public sealed class VenueDeviceApiTests : IDisposable
{
    /// <summary>The cloud side of the device API, answered in process through the HttpMessageHandler seam.</summary>
    sealed class Cloud(Func<HttpRequestMessage, byte[], HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// One entry per request in arrival order, so tests index it by call: Seen[0] is the first
        /// request, Seen[^1] the latest.
        /// </summary>
        public readonly List<(HttpRequestMessage Request, byte[] Body)> Seen = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            // A request with no content is recorded as an empty array, so Seen never holds a null
            // body.
            var body = request.Content is null ? [] : await request.Content.ReadAsByteArrayAsync(cancellation);
            // The body is read and recorded before the answer function runs, so the function gets
            // the bytes even though the content stream has already been consumed.
            Seen.Add((request, body));
            var response = answer(request, body);
            // Every answer, whatever its status, goes out with the current UTC time in its Date
            // header.
            response.Headers.Date = DateTimeOffset.UtcNow;
            return response;
        }
    }

    /// <summary>
    /// Serializes with default options, so anonymous types and JsonObject bodies both go out as
    /// plain JSON under application/json.
    /// </summary>
    static HttpResponseMessage Json(HttpStatusCode status, object body) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };

    /// <summary>
    /// Whole-second UTC text with a literal Z; fractions are dropped, so a time of 09:15:30.750
    /// becomes "...T09:15:30Z".
    /// </summary>
    static string Instant(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    /// <summary>
    /// Static, so the identities in DesiredState, Credential and Poller agree for every test in the
    /// class during one run.
    /// </summary>
    static readonly Guid VenueId = Guid.NewGuid(), ServerId = Guid.NewGuid(), CredentialRevision = Guid.NewGuid();
    const string Issuer = "urn:belvovio:deployment:test";
    /// <summary>
    /// ServerId is embedded in its "N" form, 32 hex digits without hyphens.
    /// </summary>
    static readonly string Credential = "tvv_" + ServerId.ToString("N") + "." + new string('A', 43);

    readonly string directory = Directory.CreateTempSubdirectory("belvovio-runtime-").FullName;
    /// <summary>
    /// One clock per test instance, shared by the API client and by the poller's current-time
    /// function.
    /// </summary>
    readonly VenueCloudClock clock = new();

    public void Dispose() => Directory.Delete(directory, recursive: true);

    /// <summary>
    /// The credential is passed as a function rather than a string, together with the shared clock
    /// and the handler as the HTTP seam.
    /// </summary>
    VenueDeviceApi Api(Cloud cloud) => new(() => Credential, clock, cloud);

    /// <summary>
    /// The sequence is kept in this test's directory; the heartbeat test later finds heartbeat.json
    /// there. The callback ignores its argument.
    /// </summary>
    VenueHeartbeatSequence Sequence() => new(directory, VenueId, ServerId, CredentialRevision, _ => { });

    /// <summary>
    /// A v2 body with sale 5 active and sale 7 finished, pollSeconds 60, syncProfile 4 and
    /// downloadLanes 6, expiring 30 minutes after it was generated. Each sale gets a new assignment
    /// revision on every call.
    /// </summary>
    static JsonObject DesiredState(string revision)
    {
        var now = DateTimeOffset.UtcNow;
        JsonObject Sale(int id, string state) => new()
        {
            ["saleId"] = id, ["assignmentRevision"] = Guid.NewGuid().ToString("D"), ["state"] = state,
            ["syncStartUtc"] = null, ["purgeAfterUtc"] = null,
        };
        return new()
        {
            ["v"] = 2, ["revision"] = revision, ["venueId"] = VenueId.ToString("D"), ["venueServerId"] = ServerId.ToString("D"),
            ["credentialRevision"] = CredentialRevision.ToString("D"), ["deploymentIssuer"] = Issuer,
            ["generatedUtc"] = Instant(now), ["expiresUtc"] = Instant(now.AddMinutes(30)), ["pollSeconds"] = 60, ["syncProfile"] = 4,
            ["downloadOrigins"] = new JsonArray("https://storage.belvovio.example"),
            ["sales"] = new JsonArray(Sale(5, "active"), Sale(7, "finished")), ["downloadLanes"] = 6,
        };
    }

    /// <summary>
    /// The poller's current time is the earliest bound of the clock's sample as an instant, or null
    /// while the clock holds no sample.
    /// </summary>
    VenueDesiredStatePoller Poller(Cloud cloud) => new(new VenueDesiredStateClient(Api(cloud)), VenueId, ServerId, CredentialRevision, Issuer,
        () => clock.ReadCurrent() is { } sample ? DateTimeOffset.FromUnixTimeMilliseconds(sample.EarliestUnixMilliseconds) : null);

    [Fact]
    public async Task DesiredStateIsReadRevalidatedAndPlanned()
    {
        var revision = new string('r', 43);
        var cloud = new Cloud((request, _) =>
        {
            // Any request carrying If-None-Match is treated as a revalidation. It gets a 304 that
            // echoes the held tag, an empty body and a new expiry 20 minutes out.
            if (request.Headers.TryGetValues("If-None-Match", out var held))
            {
                var unchanged = new HttpResponseMessage(HttpStatusCode.NotModified) { Content = new ByteArrayContent([]) };
                unchanged.Headers.ETag = new(held.Single());
                unchanged.Headers.Add("Venue-State-Expires", Instant(DateTimeOffset.UtcNow.AddMinutes(20)));
                return unchanged;
            }
            var reply = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(DesiredState(revision).ToJsonString(), Encoding.UTF8, VenueDesiredStateWire.V2MediaType),
            };
            // The ETag is the revision in quotes; the poller is expected to send exactly this
            // string back.
            reply.Headers.ETag = new("\"" + revision + "\"");
            return reply;
        });
        var poller = Poller(cloud);

        // The first step fetches the 200 and the second revalidates with the 304. Both return the
        // document's 60-second pollSeconds, and the 304 keeps the phase Current.
        Assert.Equal(TimeSpan.FromSeconds(60), await poller.StepAsync(default));
        Assert.Equal(TimeSpan.FromSeconds(60), await poller.StepAsync(default));
        Assert.Equal(VenueDesiredPhase.Current, poller.Phase);
        var first = cloud.Seen[0].Request;
        Assert.Equal(VenueDeviceApi.ApiOrigin + VenueDesiredStateWire.Path, first.RequestUri!.ToString());
        Assert.Equal("VenueDevice " + Credential, first.Headers.Authorization!.ToString());
        // The very first request already declares the authority-v1 capability header.
        Assert.Equal("authority-v1", first.Headers.GetValues("X-Venue-Capabilities").Single());
        Assert.Equal("\"" + revision + "\"", cloud.Seen[1].Request.Headers.GetValues("If-None-Match").Single());

        // Only active sale 5 is planned: it is the single sync scope, the only kept sale and the
        // authority scope, with profile 4 from syncProfile. Finished sale 7 appears nowhere in the
        // plan.
        var plan = poller.CurrentPlan()!;
        var sale = poller.Last!.Sales[0];
        var scope = new SyncScope(VenueId, ServerId, 5, CredentialRevision, sale.AssignmentRevision, 4);
        Assert.Equal(scope, Assert.Single(plan.Sync));
        Assert.Equal([5], plan.Keep);
        Assert.Equal(scope, plan.Authority);
        Assert.Equal(6, plan.DownloadLanes);
        Assert.Equal("https://storage.belvovio.example", Assert.Single(plan.DownloadOrigins));
    }

    [Fact]
    public async Task DesiredStateWithAnExtraFieldOrAnotherCredentialRevisionIsRefused()
    {
        var revision = new string('r', 43);
        // Two separate mutations: an unknown top-level field, and a credentialRevision that
        // differs from the one the poller was built with.
        foreach (var (name, value) in new[] { ("unexpected", "1"), ("credentialRevision", Guid.NewGuid().ToString("D")) })
        {
            var cloud = new Cloud((_, _) =>
            {
                var body = DesiredState(revision);
                body[name] = value;
                var reply = Json(HttpStatusCode.OK, body);
                reply.Headers.ETag = new("\"" + revision + "\"");
                return reply;
            });
            var poller = Poller(cloud);
            // A refused document gives a 30-second retry instead of the body's 60, leaves the
            // poller Waiting and produces no plan.
            Assert.Equal(TimeSpan.FromSeconds(30), await poller.StepAsync(default));
            Assert.Equal(VenueDesiredPhase.Waiting, poller.Phase);
            Assert.Null(poller.CurrentPlan());
        }
    }

    [Fact]
    public async Task HeartbeatIsSentAndStepsDownARefusedFeature()
    {
        // Every heartbeat is checked with the wire validator against its own sequence. Any that
        // lists the browser feature is refused with venue_features_invalid.
        var cloud = new Cloud((_, body) =>
        {
            var sent = JsonNode.Parse(body)!;
            var sequence = sent["sequence"]!.GetValue<long>();
            VenueHeartbeatWire.Validate(body, sequence);
            if (sent["features"]!.AsArray().Any(f => f!.GetValue<string>() == "browser"))
                return Json(HttpStatusCode.BadRequest, new { error = "venue_features_invalid" });
            return Json(HttpStatusCode.OK, new { sequence, receivedUtc = Instant(DateTimeOffset.UtcNow), duplicate = false });
        });
        // Browser is true and the profile is 4, so the first heartbeat lists browser along with
        // stills and both sync features.
        var snapshot = new VenueHeartbeatSnapshot(VenueHeartbeatWire.HostVersion, 1, 1000, 400, 500, 0, 0, true, false,
            [new("disk", "pass")], "private", "1.0.0", SyncProfile: 4, Browser: true);
        using var api = Api(cloud);
        var sender = new VenueHeartbeatSender(api, Sequence(), clock, _ => ValueTask.FromResult<VenueHeartbeatSnapshot?>(snapshot));

        // One refusal and one resend still make SendAsync succeed. The resend drops only browser,
        // carries a higher sequence, and that sequence is found in the persisted heartbeat.json.
        Assert.True(await sender.SendAsync(default));
        Assert.Equal(2, cloud.Seen.Count);
        var last = JsonNode.Parse(cloud.Seen[1].Body)!;
        Assert.Equal(["stills", "sync-v3", "sync-v4"], last["features"]!.AsArray().Select(f => f!.GetValue<string>()));
        Assert.Equal("private", last["networkCategory"]!.GetValue<string>());
        Assert.True(last["sequence"]!.GetValue<long>() > JsonNode.Parse(cloud.Seen[0].Body)!["sequence"]!.GetValue<long>());
        Assert.Contains(last["sequence"]!.GetValue<long>().ToString(), File.ReadAllText(Path.Combine(directory, "heartbeat.json")));
    }

    [Fact]
    public async Task LotTelemetrySendsAFullBatchOfTwoHundredLots()
    {
        var scope = new SyncScope(VenueId, ServerId, 5, CredentialRevision, Guid.NewGuid(), 4);
        // 200 reports for horse ids 100001 through 100200, each with the same three count groups.
        var reports = Enumerable.Range(100_001, 200)
            .Select(id => new VenueLotReport(id, new(10, 4, 5, 1), new(20, 20, 0, 0), new(3, 0, 3, 0))).ToImmutableArray();
        var cloud = new Cloud((request, body) =>
        {
            // The sequence is taken from the first lot, and the whole batch is validated with it
            // for sale 5, the scope's assignment revision and every horse id. The answer is one
            // receipt per report, all carrying that sequence.
            var sequence = JsonNode.Parse(body)!["lots"]![0]!["sequence"]!.GetValue<long>();
            VenueLotTelemetry.Validate(body, sequence, 5, scope.AssignmentRevision, [.. reports.Select(r => r.HorseId)], other: true);
            return Json(HttpStatusCode.OK, reports.Select(_ => new { sequence, receivedUtc = Instant(DateTimeOffset.UtcNow), duplicate = false }));
        });
        using var api = Api(cloud);
        var sender = new VenueLotTelemetrySender(api, Sequence(), clock, _ => false);

        // A single step posts all 200 lots in one request, even though that body is larger than
        // MaximumBodyBytes. It returns Spacing and leaves nothing pending for sale 5.
        Assert.Equal(VenueLotTelemetrySender.Spacing, await sender.StepAsync([scope], _ => reports, default));
        var (request, sent) = Assert.Single(cloud.Seen);
        Assert.Equal(VenueDeviceApi.ApiOrigin + VenueLotTelemetry.Path, request.RequestUri!.ToString());
        Assert.True(sent.Length > VenueDeviceApi.MaximumBodyBytes);
        Assert.Empty(sender.Pending(5));
    }

    [Fact]
    public async Task HeartbeatStepsDownToProfileAndLotTelemetryHoldsOnConflictAndRateLimit()
    {
        // Off for the feature step-down part of the test; set to true later to refuse any
        // heartbeat carrying selfTest.
        var refuseDetails = false;
        var cloud = new Cloud((request, body) =>
        {
            var sent = JsonNode.Parse(body)!;
            // Lot telemetry is answered by sale: 5 gets a 409 conflict, 6 gets a 429 with a
            // 120-second Retry-After, and any other sale gets a one-receipt 200.
            if (request.RequestUri!.AbsolutePath == VenueLotTelemetry.Path)
            {
                var sequence = sent["lots"]![0]!["sequence"]!.GetValue<long>();
                return sent["saleId"]!.GetValue<int>() switch
                {
                    5 => Json(HttpStatusCode.Conflict, new { error = "venue_assignment_conflict" }),
                    6 => new HttpResponseMessage(HttpStatusCode.TooManyRequests) { Headers = { RetryAfter = new(TimeSpan.FromSeconds(120)) } },
                    _ => Json(HttpStatusCode.OK, new[] { new { sequence, receivedUtc = Instant(DateTimeOffset.UtcNow), duplicate = false } }),
                };
            }
            if (refuseDetails && sent["selfTest"] is not null) return Json(HttpStatusCode.BadRequest, new { error = "venue_heartbeat_invalid" });
            // Refusing every body that lists sync-v3 also refuses the full list, so only stills
            // alone passes.
            if (sent["features"]!.AsArray().Any(f => f!.GetValue<string>() == "sync-v3"))
                return Json(HttpStatusCode.BadRequest, new { error = "venue_features_invalid" });
            return Json(HttpStatusCode.OK, new { sequence = sent["sequence"]!.GetValue<long>(), receivedUtc = Instant(DateTimeOffset.UtcNow), duplicate = false });
        });
        using var api = Api(cloud);
        // Joins the features of the at-th recorded body, for example "stills,sync-v3".
        string Features(int at) => string.Join(",", JsonNode.Parse(cloud.Seen[at].Body)!["features"]!.AsArray().Select(f => f!.GetValue<string>()));

        // A profile 2 venue drops sync-v4, then sync-v3, and holds both back on the next heartbeat.
        var sender = new VenueHeartbeatSender(api, Sequence(), clock, _ => ValueTask.FromResult<VenueHeartbeatSnapshot?>(
            new(VenueHeartbeatWire.HostVersion, 1, 1000, 400, 500, 0, 0, true, false, [new("disk", "pass")], SyncProfile: 2)));
        Assert.True(await sender.SendAsync(default));
        Assert.True(await sender.SendAsync(default));
        Assert.Equal(4, cloud.Seen.Count);
        // The first send takes three requests (the full list, then without sync-v4, then stills).
        // The second sends stills directly, which makes the four bodies compared.
        Assert.Equal(("stills,sync-v3,sync-v4", "stills,sync-v3", "stills", "stills"), (Features(0), Features(1), Features(2), Features(3)));
        // A refusal not about features withholds the details: this heartbeat fails, the next goes without them.
        refuseDetails = true;
        Assert.False(await sender.SendAsync(default));
        Assert.True(await sender.SendAsync(default));
        Assert.Null(JsonNode.Parse(cloud.Seen[^1].Body)!["selfTest"]);

        // A conflict holds only its sale; a rate limit holds every sale for its Retry-After.
        cloud.Seen.Clear();
        SyncScope Scope(int saleId) => new(VenueId, ServerId, saleId, CredentialRevision, Guid.NewGuid(), 4);
        SyncScope[] scopes = [Scope(5), Scope(6), Scope(8)];
        // Zero jitter makes the first two returned delays exact.
        var lots = new VenueLotTelemetrySender(api, Sequence(), clock, _ => false, jitter: () => 0);
        ImmutableArray<VenueLotReport> reports = [new(101, new(1, 1, 0, 0), new(0, 0, 0, 0), new(0, 0, 0, 0))];
        Assert.Equal(VenueLotTelemetrySender.Spacing, await lots.StepAsync(scopes, _ => reports, default));
        // By the second step the 429 for sale 6 has been seen, and the step returns its full
        // 120-second Retry-After.
        Assert.Equal(TimeSpan.FromSeconds(120), await lots.StepAsync(scopes, _ => reports, default));
        // The third step sends nothing. It returns what is left of the rate-limit hold, so only
        // two requests reach the handler across all three steps.
        Assert.InRange(await lots.StepAsync(scopes, _ => reports, default), TimeSpan.FromSeconds(100), TimeSpan.FromSeconds(120));
        Assert.Equal(2, cloud.Seen.Count);
        // Sales 5 (conflict) and 6 (rate limit) each keep their one report pending, while sale 8
        // has none.
        Assert.Equal((1, 1, 0), (lots.Pending(5).Count, lots.Pending(6).Count, lots.Pending(8).Count));
    }
}
