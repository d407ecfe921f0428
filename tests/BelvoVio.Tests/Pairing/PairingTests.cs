/*
 * Tests PairingService over an in-memory handler that answers pairing HTTP requests and records
 * every request body in sent. A check sends a reservation key, which the handler keeps and answers
 * with the venue's details. A confirm carries the pairingId and must repeat the code and that key
 * to get a server id and credential. The cases cover a confirm that enrolls and is read back by a
 * new DurableEnrollmentStore over the same folder, confirms that cannot commit because of their
 * epoch or venue, a code refused locally, and a 429 that sets a retry time.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelvoVio.Server.Installation;
using BelvoVio.Server.Stubs;
using BelvoVio.Venue.Pairing;

namespace BelvoVio.Tests.Pairing;

public sealed class PairingTests : IDisposable
{
    /// <summary>
    /// The well-formed code each check sends; the confirm handler accepts only this value.
    /// </summary>
    private const string Code = "0123456789ABCDEFGHJK";
    /// <summary>
    /// Time budget passed to every check and confirm.
    /// </summary>
    private static readonly TimeSpan Budget = TimeSpan.FromSeconds(30);
    private readonly string folder = Directory.CreateTempSubdirectory("belvovio-pairing-").FullName;
    private readonly Guid venue = Guid.NewGuid();
    private readonly Guid pairingId = Guid.NewGuid();
    private readonly PairingOptions options;
    private readonly Session session;
    /// <summary>
    /// Every request body the handler saw, in order: index 0 is the check and index 1 the confirm.
    /// </summary>
    private readonly List<JsonElement> sent = [];
    /// <summary>
    /// Reservation key from the latest check; the confirm handler demands it back.
    /// </summary>
    private string? key;
    /// <summary>
    /// Credential the handler last issued, compared with what the store reads back.
    /// </summary>
    private string? credential;

    public PairingTests()
    {
        options = new PairingOptions(true, PairingOptions.DeploymentIssuer, Guid.NewGuid(), Guid.NewGuid(),
            RoleInstallPolicy.Service(InstallRole.VenueServer).Sid, folder);
        session = new Session(new PairingPeer(options.InstallationId, options.DesktopInstallationId,
            PairingOptions.ServiceName, options.ServiceSid, true, true, true));
    }

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public async Task CheckThenConfirmEnrollsAndANewStoreReadsTheEnrollmentBack()
    {
        var service = Service(Cloud(r => r, venue));
        var check = await service.CheckAsync(Frame(new { pairingCode = Code }), session, Budget);
        Assert.Equal("awaitingConfirmation", check.Phase);
        Assert.Equal("Harbour Clinic", check.Confirmation!.VenueName);
        // The handler replied with a null serverName, so this name comes from the computerName
        // delegate given to the service.
        Assert.Equal("venue-pc", check.Confirmation.ServerName);

        var confirm = await service.ConfirmAsync(Frame(new { pairingId }), session, Budget);
        Assert.Equal("enrolled", confirm.Phase);
        Assert.Equal(PairingOutcome.Enrolled, confirm.Result.Outcome);
        // The check named no server, so the confirm offered the computer name with the held key.
        Assert.Equal("venue-pc", sent[1].GetProperty("serverName").GetString());
        Assert.Equal(sent[0].GetProperty("reservationKey").GetString(), sent[1].GetProperty("reservationKey").GetString());
        service.Dispose();

        // A fresh store over the same folder and key file shows the enrollment was persisted, not
        // just held by the disposed service.
        using var store = Store();
        using var record = store.Read()!;
        Assert.Equal(confirm.Result.VenueServerId, record.ServerId);
        Assert.Equal((pairingId, venue, confirm.Result.CredentialRevision), (record.PairingId, record.VenueId, (Guid?)record.Revision));
        // The stored credential bytes, read as ASCII, equal the string the handler issued.
        Assert.Equal(credential, Encoding.ASCII.GetString(record.Credential));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AConfirmThatCannotBeCommittedEndsUnconfirmed(bool otherVenue)
    {
        // An epoch other than its revision, or a reply for another venue.
        using var service = Service(otherVenue ? Cloud(r => r, Guid.NewGuid()) : Cloud(_ => Guid.NewGuid(), venue));
        Assert.Equal("awaitingConfirmation", (await service.CheckAsync(Frame(new { pairingCode = Code }), session, Budget)).Phase);
        // Either reply reaches the service, but it commits nothing, so the local status read
        // afterwards also stays unconfirmed.
        Assert.Equal("unconfirmed", (await service.ConfirmAsync(Frame(new { pairingId }), session, Budget)).Phase);
        Assert.Equal("unconfirmed", service.ReadLocalStatus().Phase);
    }

    [Fact]
    public async Task CheckRefusesAMisshapenCodeUnaskedAndHoldsOffAfterA429()
    {
        using var service = Service(Cloud(r => r, venue, HttpStatusCode.TooManyRequests));
        // Differs from Code only in its last character; the service refuses it before any request,
        // since sent stays empty.
        var refused = await service.CheckAsync(Frame(new { pairingCode = "0123456789ABCDEFGHJI" }), session, Budget);
        Assert.Equal(("refused", PairingOutcome.Refused), (refused.Phase, refused.Result.Outcome));
        Assert.Empty(sent);

        // The handler answers this check with a bare 429 that has no Retry-After header.
        var throttled = await service.CheckAsync(Frame(new { pairingCode = Code }), session, Budget);
        Assert.Equal("awaitingInvitation", throttled.Phase);
        // With no header to follow, the retry time comes from the service: about a minute, with
        // slack for how long the call took.
        Assert.InRange(throttled.RetryAfterUtc!.Value, DateTime.UtcNow.AddSeconds(55), DateTime.UtcNow.AddSeconds(61));
        // Only the throttled check reached the handler.
        Assert.Single(sent);
    }

    private DurableEnrollmentStore Store() => new(options, new KeyFileProtector(folder), _ => { }, () => venue);

    private PairingService Service(HttpMessageHandler cloud) =>
        new(options, new PairingCloud(cloud), Store(), () => venue, computerName: () => "venue-pc");

    private static byte[] Frame(object value) => JsonSerializer.SerializeToUtf8Bytes(value);

    // Replies as the cloud does: the check reserves the code for the sent key; the confirm issues a
    // server and its credential for that code and key only.
    private Handler Cloud(Func<Guid, Guid> epoch, Guid replyVenue, HttpStatusCode checkStatus = HttpStatusCode.OK) => new(body =>
    {
        sent.Add(body);
        // Bodies without a pairingId are checks.
        if (!body.TryGetProperty("pairingId", out _))
        {
            key = body.GetProperty("reservationKey").GetString();
            // A non-OK checkStatus is returned bare, before any reply body is built.
            return checkStatus != HttpStatusCode.OK ? new HttpResponseMessage(checkStatus) : Reply(HttpStatusCode.OK, new
            {
                pairingId, issuer = PairingOptions.DeploymentIssuer, venueId = venue, venueName = "Harbour Clinic",
                companyName = "Harbour Vets", serverName = (string?)null,
                invitationExpiresUtc = DateTime.UtcNow.AddDays(1), reservationExpiresUtc = DateTime.UtcNow.AddMinutes(10),
            });
        }
        // A confirm must repeat the check's code and reservation key, or it gets 400.
        if (body.GetProperty("code").GetString() != Code || body.GetProperty("reservationKey").GetString() != key)
            return new HttpResponseMessage(HttpStatusCode.BadRequest);
        var (server, revision) = (Guid.NewGuid(), Guid.NewGuid());
        // Credential shape: tvv_, the server id as 32 hex digits, a dot, then 32 random bytes in
        // unpadded base64url. Those bytes make 44 base64 characters with one '=' pad, so 43 remain
        // after trimming.
        credential = $"tvv_{server:N}." + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return Reply(HttpStatusCode.Created, new
        {
            pairingId, issuer = PairingOptions.DeploymentIssuer, venueId = replyVenue, venueServerId = server,
            credentialRevision = revision, enrollmentEpoch = epoch(revision), credential,
        });
    });

    private static HttpResponseMessage Reply(HttpStatusCode status, object body)
    {
        var reply = new HttpResponseMessage(status) { Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        reply.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        return reply;
    }

    private sealed class Handler(Func<JsonElement, HttpResponseMessage> reply) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation) =>
            reply(JsonDocument.Parse(await request.Content!.ReadAsByteArrayAsync(cancellation)).RootElement.Clone());
    }

    private sealed class Session(PairingPeer peer) : IPairingSession
    {
        /// <summary>
        /// Every session read sees the same peer.
        /// </summary>
        public PairingPeer? ReadCurrent() => peer;
    }
}
