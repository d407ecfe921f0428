using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BelvoVio.Venue.Runtime;
using BelvoVio.Venue.Serving;
using BelvoVio.Venue.Storage;
using BelvoVio.Venue.Sync;
using Auth = BelvoVio.Tests.Serving.SignedServingAuthorityTests;
using Store = BelvoVio.Tests.Storage.StorageTests;

namespace BelvoVio.Tests.Serving;

/// <summary>Reads of one held item through the handler behind the venue's TLS listener on 127.0.0.1.</summary>
public sealed class ServingHandlerTests : IAsyncLifetime
{
    readonly string root = Directory.CreateTempSubdirectory("belvovio-serving-").FullName;
    /// <summary>
    /// One MiB plus 4096 bytes, so the range test can cross the 1 &lt;&lt; 20 offset with data on
    /// both sides.
    /// </summary>
    readonly byte[] content = RandomNumberGenerator.GetBytes((1 << 20) + 4096);
    /// <summary>
    /// Collects the error codes the handler reports, in order.
    /// </summary>
    readonly List<int> errors = [];
    SaleKeyHierarchy? keys;
    DurableVenueState? state;
    VenueTlsListener? listener;
    HttpClient? client;
    string path = "", etag = "";

    public async Task InitializeAsync()
    {
        keys = new SaleKeyHierarchy(Path.Combine(root, "keys"), RandomNumberGenerator.GetBytes(32));
        var bytes = new EncryptedSaleStore(Path.Combine(root, "objects"), keys, new Store.Unlimited());
        var staging = new SyncStagingStore(bytes);
        state = new DurableVenueState(Path.Combine(root, "state"), staging, Auth.Snapshot());
        var entry = Store.Entry(content);
        Assert.True(await state.CommitAsync(Store.Current, 0, Store.Sale(1, entry), Store.Keep, default));
        await using (var writer = await staging.BeginAsync(Store.Current, Store.Bound, entry, default))
        {
            await writer.WriteAsync(content, default);
            Assert.True(await state.CommitHeldAsync(Store.Current, 1, entry, await writer.SealAsync(default), default));
        }
        Assert.True(state.TryCommit(state.ReadState(), new AuthorityChangesResult.Complete(Auth.Snapshot(), "c1"), default));
        path = $"/sales/5/repository/{entry.Representation.RepresentationId}/{entry.Representation.Version}";
        etag = entry.Representation.LocalETag!;

        var clock = new Auth.Fixed(null, new ServingClockSample(Auth.Now - 500, Auth.Now + 500, 100_000));
        var authority = new SignedServingAuthority(new ServingAuthorityOptions("belvovio", Auth.Server, 30, 16), state, clock);
        var handler = new ServingHandler(authority,
            (identity, start, count, ct) => state.ReadHeld(identity) is { } held ? bytes.ReadAsync(held, start, count, ct) : null, errors.Add);
        var request = new CertificateRequest("CN=127.0.0.1", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
        // Valid from five minutes back, so a small clock difference does not reject it.
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
        var served = SslStreamCertificateContext.Create(certificate, null);
        listener = new VenueTlsListener(handler.HandleAsync, () => served);
        // Port 0 lets the system pick a free port; the client reads it back from listener.Port.
        Assert.True(await listener.StartAsync(IPAddress.Loopback, 0, default));
        client = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, presented, _, _) => presented?.GetCertHashString() == certificate.GetCertHashString() },
        }) { BaseAddress = new Uri($"https://127.0.0.1:{listener.Port}") };
    }

    public async Task DisposeAsync()
    {
        client?.Dispose();
        if (listener is not null) await listener.DisposeAsync();
        state?.Dispose();
        keys?.Dispose();
        Directory.Delete(root, recursive: true);
    }

    async Task<HttpResponseMessage> Get(string? grant, Action<HttpRequestMessage>? headers = null, string? at = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, at ?? path);
        if (grant is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", grant);
        headers?.Invoke(request);
        return await client!.SendAsync(request);
    }

    [Fact]
    public async Task AnAdmittedRangeReadGivesTheSliceAcrossAStoreChunk()
    {
        // 200 bytes from 1,048,476 to 1,048,675, 100 on each side of the 1 << 20 offset.
        using var response = await Get(Auth.Grant(), r => r.Headers.Range = new RangeHeaderValue((1 << 20) - 100, (1 << 20) + 99));
        Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
        Assert.Equal($"bytes {(1 << 20) - 100}-{(1 << 20) + 99}/{content.Length}", response.Content.Headers.ContentRange!.ToString());
        Assert.Equal(etag, response.Headers.ETag!.Tag);
        Assert.Equal("video/mp4", response.Content.Headers.ContentType!.MediaType);
        Assert.Equal(content[((1 << 20) - 100)..((1 << 20) + 100)], await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task RefusalsAndConditionsHaveTheirPlainStatuses()
    {
        (Task<HttpResponseMessage> Response, HttpStatusCode Expected)[] cases =
        [
            (Get(null), HttpStatusCode.Unauthorized),
            (Get(Auth.Grant(memberEpoch: "2")), HttpStatusCode.Unauthorized),
            (Get(Auth.Grant(audience: "consultant")), HttpStatusCode.Forbidden),
            (Get(Auth.Grant(), at: "/sales/5/repository"), HttpStatusCode.NotFound),
            (Get(Auth.Grant(), r => r.Headers.IfNoneMatch.Add(new EntityTagHeaderValue(etag))), HttpStatusCode.NotModified),
            (Get(Auth.Grant(), r => r.Headers.Range = new RangeHeaderValue(content.Length, null)), HttpStatusCode.RequestedRangeNotSatisfiable),
            (Get(Auth.Grant(saleEpoch: "3")), HttpStatusCode.ServiceUnavailable),
        ];
        // The requests were all started when the array was built and run together; their answers
        // are awaited in order. A range starting at content.Length begins past the last byte,
        // hence 416. Exactly one of these statuses is reported, as AuthorityError.
        foreach (var (response, expected) in cases)
            using (var answer = await response) Assert.Equal(expected, answer.StatusCode);
        Assert.Equal([ServingHandler.AuthorityError], errors);

        // an admitted item whose stored bytes are gone
        foreach (var file in Directory.EnumerateFiles(Path.Combine(root, "objects"), "*.bin", SearchOption.AllDirectories)) File.Delete(file);
        // The state still lists the item, so the grant is admitted and only the store read fails:
        // 503, with StoreError appended.
        using (var answer = await Get(Auth.Grant())) Assert.Equal(HttpStatusCode.ServiceUnavailable, answer.StatusCode);
        Assert.Equal([ServingHandler.AuthorityError, ServingHandler.StoreError], errors);
    }
}
