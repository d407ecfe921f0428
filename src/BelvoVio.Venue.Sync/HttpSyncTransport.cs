/*
 * Talks to the venue sync API over HTTPS and to the storage hosts that serve downloads. Feed and
 * authority pages go through one shared fetch path, which turns HTTP and parse failures into
 * result objects rather than exceptions. Single and batch download authorizations, and the opening
 * of a download, throw SyncRefusedException with a failure code instead. Each sync feed page
 * records the batch size the server advertises for that sale. Batch failures then stop batching
 * for that sale for a doubling window, and BatchLimit reads the advertised size and the stop
 * window to decide whether batching is used.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using BelvoVio.Venue.Serving;

namespace BelvoVio.Venue.Sync;

public sealed class HttpSyncTransport : ISyncFeed, ISyncBatchDownloads, ISyncDownloads,
    IAuthorityFeed, IDisposable
{
    public static readonly TimeSpan ServerSignerDeadline = TimeSpan.FromSeconds(30);

    // End-to-end budget of one single authorization request.
    public static readonly TimeSpan AuthorizeDeadline = TimeSpan.FromSeconds(35);

    // End-to-end budget of one batch authorization request; larger than AuthorizeDeadline.
    public static readonly TimeSpan BatchAuthorizeDeadline = TimeSpan.FromSeconds(60);

    /// <summary>Batch capability advertisement; absence means unsupported.</summary>
    public const string BatchAuthorizeHeader = "X-Venue-Sync-Batch-Authorize";

    /// <summary>Consecutive batch request timeouts per sale after which the batch is
    /// rejected and batching stops for that sale.</summary>
    public const int BatchTimeoutLimit = 2;

    /// <summary>Initial period for which batching stays stopped for a sale; it doubles
    /// with each consecutive stop.</summary>
    public static readonly TimeSpan BatchStopWindow = TimeSpan.FromMinutes(15);

    /// <summary>Ceiling for the period batching stays stopped for a sale.</summary>
    public static readonly TimeSpan MaximumBatchStopWindow = TimeSpan.FromHours(2);

    private const string OctetStream = "application/octet-stream";
    private readonly HttpClient client;
    private readonly X509Certificate2? trustedRoot;
    private readonly Uri api;
    private readonly ImmutableHashSet<string> storageOrigins;
    private readonly ISyncDeviceCredential credentials;
    private readonly TimeProvider clock;
    // One value per venue sale.
    private readonly ConcurrentDictionary<int, int> batchLimits = new();
    /// <summary>
    /// Consecutive batch authorization timeouts per sale; any well-formed batch response clears the
    /// count.
    /// </summary>
    private readonly ConcurrentDictionary<int, int> batchTimeouts = new();
    /// <summary>
    /// Until is a clock timestamp, not a DateTime. Count is the number of consecutive stops and is
    /// kept after the window expires, so the next stop gets a longer window.
    /// </summary>
    private readonly ConcurrentDictionary<int, (long Until, int Count)> batchStopped = new();
    private readonly TimeSpan metadataTimeout;
    private readonly TimeSpan downloadTimeout;

    public HttpSyncTransport(Uri apiOrigin, IEnumerable<Uri> allowedStorageOrigins,
        ISyncDeviceCredential credentials, TimeProvider clock,
        X509Certificate2? testRoot = null,
        TimeSpan? metadataTimeout = null, TimeSpan? downloadTimeout = null)
    {
        // Origin only validates the URI; relative paths are later resolved against it with new
        // Uri(api, path).
        api = Origin(apiOrigin);
        this.credentials = credentials; this.clock = clock;
        // Normalizing to the left part up to the authority drops the trailing slash, and the
        // immutable set removes duplicates before the count check, so between 1 and 16 distinct
        // origins are required.
        storageOrigins = allowedStorageOrigins.Select(x => Origin(x).GetLeftPart(UriPartial.Authority))
            .ToImmutableHashSet(StringComparer.Ordinal);
        if (storageOrigins.Count is < 1 or > 16) throw new ArgumentException("storage origins");
        // Defaults are 10 seconds for metadata and 300 seconds for downloads; a passed value
        // outside (0, 30] or (0, 300] seconds is rejected.
        this.metadataTimeout = metadataTimeout ?? TimeSpan.FromSeconds(10);
        this.downloadTimeout = downloadTimeout ?? TimeSpan.FromSeconds(300);
        if (this.metadataTimeout <= TimeSpan.Zero ||
            this.metadataTimeout > TimeSpan.FromSeconds(30) ||
            this.downloadTimeout <= TimeSpan.Zero ||
            this.downloadTimeout > TimeSpan.FromSeconds(300))
            throw new ArgumentException("timeouts");
        // Redirects are not followed, so a 3xx never counts as the expected 200. Without automatic
        // decompression, the Content-Encoding checks see what the server actually sent.
        // MaxResponseHeadersLength is measured in kilobytes.
        var handler = new SocketsHttpHandler {
            AllowAutoRedirect = false, UseCookies = false, UseProxy = false, AutomaticDecompression = DecompressionMethods.None, ConnectTimeout = TimeSpan.FromSeconds(30), MaxResponseHeadersLength = 16
        };
        if (testRoot is not null) {
            // Loading a copy from the raw bytes gives the transport its own certificate instance,
            // which it disposes in Dispose independently of the caller's object.
            trustedRoot = X509CertificateLoader.LoadCertificate(testRoot.RawData);
            // Server chains must end at the supplied root instead of the system store, and no
            // revocation lookup is made.
            handler.SslOptions.CertificateChainPolicy = new X509ChainPolicy {
                TrustMode = X509ChainTrustMode.CustomRootTrust,
                RevocationMode = X509RevocationMode.NoCheck
            };
            handler.SslOptions.CertificateChainPolicy.CustomTrustStore.Add(trustedRoot);
        }
        // The client timeout is infinite because every call sets its own deadline through a
        // cancellation token.
        client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Runs the public constructor for all validation, then replaces its client with one over the
    /// given handler. The parameter order differs from the public constructor, but each timeout is
    /// passed to its matching parameter.
    /// </summary>
    internal HttpSyncTransport(HttpMessageHandler handler, Uri apiOrigin, IEnumerable<Uri> allowedStorageOrigins,
        ISyncDeviceCredential credentials, TimeProvider clock,
        TimeSpan? downloadTimeout = null, TimeSpan? metadataTimeout = null)
        : this(apiOrigin, allowedStorageOrigins, credentials, clock, null, metadataTimeout, downloadTimeout)
    { client.Dispose(); client = new HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan }; }

    private static Uri Origin(Uri uri)
    {
        // Accepts only a bare https origin: an absolute URI whose path is "/" and which has no
        // query, fragment or user info.
        if (!uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps || uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != "" || uri.UserInfo != "") throw new ArgumentException("HTTPS origin required");
        return uri;
    }


    internal TimeSpan MetadataTimeout => metadataTimeout;

    /// <summary>
    /// The caller's token still cancels the linked source. Unlike the authorization deadlines, this
    /// timer runs on the system clock rather than the injected TimeProvider.
    /// </summary>
    private CancellationTokenSource Deadline(CancellationToken cancellation, TimeSpan timeout)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        source.CancelAfter(timeout);
        return source;
    }

    private HttpRequestMessage MetadataRequest(HttpMethod method, SyncScope scope, string path)
    {
        // The token must be 1 to 4089 characters of printable ASCII; space and control characters
        // are refused because c <= 32 covers them. The sale id must also be positive.
        var token = credentials.ReadCurrent(scope);
        if (scope.SaleId <= 0 || token is null || token.Length is 0 or > 4089 ||
            token.Any(c => c <= 32 || c >= 127)) throw new SyncRefusedException();
        var request = new HttpRequestMessage(method, new Uri(api, path)) {
            Headers = { Authorization = new AuthenticationHeaderValue("VenueDevice", token) }
        };
        // The sync version is checked after the request is built, but an unsupported version still
        // throws before the request is returned.
        if (!SyncProfiles.Supported(scope.SyncVersion)) throw new SyncRefusedException();
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Asking for identity encoding matches JsonResponse, which refuses any response that
        // carries a Content-Encoding.
        request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
        return request;
    }

    /// <summary>
    /// A null cursor adds no query. An empty cursor, one over 2048 UTF-8 bytes, or one with control
    /// characters is refused; any other cursor is escaped into a single cursor parameter.
    /// </summary>
    private static string Cursor(string? cursor)
    {
        if (cursor is null) return "";
        if (cursor.Length == 0 ||
            System.Text.Encoding.UTF8.GetByteCount(cursor) > 2048 ||
            cursor.Any(char.IsControl)) throw new SyncRefusedException();
        return "?cursor=" + Uri.EscapeDataString(cursor);
    }

    public ValueTask<SyncFeedResult> ManifestAsync(SyncScope scope, string? cursor,
        CancellationToken cancellation) =>
        Feed(scope, false, cursor, cancellation);

    public ValueTask<SyncFeedResult> ChangesAsync(SyncScope scope, string? cursor,
        CancellationToken cancellation) =>
        Feed(scope, true, cursor, cancellation);

    private ValueTask<SyncFeedResult> Feed(SyncScope scope, bool changes, string? cursor,
        CancellationToken cancellation) =>
        Fetch(scope, $"/api/venue-sync/sales/{scope.SaleId}/{(changes ? "changes" : "manifest")}", cursor, changes,
            "X-Venue-Sync-Checkpoint", cancellation);

    public ValueTask<SyncFeedResult> ReadPageAsync(SyncScope scope, bool snapshot,
        string? cursor, CancellationToken cancellation) =>
        ReadPageAsync(scope, snapshot, cursor, null, cancellation);

    /// <summary>
    /// Only the absent coverage or "access-v1" reach the network; any other coverage returns
    /// SyncFeedUnavailable at once.
    /// </summary>
    public ValueTask<SyncFeedResult> ReadPageAsync(SyncScope scope, bool snapshot,
        string? cursor, string? coverage, CancellationToken cancellation) =>
        coverage is null || coverage == "access-v1"
            ? Fetch(scope, "/api/venue-authority/" + (snapshot ? "snapshot" : "changes"), cursor,
                !snapshot, "X-Venue-Authority-Checkpoint", cancellation, coverage)
            : ValueTask.FromResult<SyncFeedResult>(new SyncFeedUnavailable());

    /// <summary>
    /// Feed requests are distinguished from authority requests only by the checkpoint header name.
    /// The sync feed header enables batch advertisement and the upgrade handling below.
    /// </summary>
    private async ValueTask<SyncFeedResult> Fetch(SyncScope scope, string path,
        string? cursor, bool requiresCursor, string checkpointHeader,
        CancellationToken cancellation, string? coverage = null)
    {
        // Change feeds need a cursor from an earlier page; without one, no request is made.
        if (requiresCursor && cursor is null) return new SyncFeedUnavailable();
        using var timeout = Deadline(cancellation, metadataTimeout);
        try
        {
            using var request = MetadataRequest(HttpMethod.Get, scope, path + Cursor(cursor));
            if (coverage is not null)
                request.Headers.TryAddWithoutValidation("X-Venue-Authority-Coverage", coverage);
            using var response = await client.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // 200 is a page and 409 carries a structured error. Any other status comes back as
            // HttpStatus with its code.
            if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.Conflict))
                return new SyncFeedUnavailable { Failure = SyncFailure.HttpStatus, Status = (int)response.StatusCode };
            // Content type, encoding and no-store are checked before the body is read. The body is
            // capped at 1 MiB, and the 409 body is held to the same rules.
            JsonResponse(response);
            var body = await BoundedBody(response, 1024 * 1024, timeout.Token);
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                using var error = JsonDocument.Parse(body);
                // The conflict body must be an object with exactly one property, "error", holding
                // a string. Anything else is treated as a plain 409.
                if (error.RootElement.EnumerateObject().ToArray() is not [{ Name: "error" } only] ||
                    only.Value.ValueKind != JsonValueKind.String)
                    return new SyncFeedUnavailable { Failure = SyncFailure.HttpStatus, Status = 409 };
                return only.Value.GetString() switch
                {
                    "snapshot-required" => new SyncFeedSnapshotRequired(),
                    "upgrade-required" when checkpointHeader == "X-Venue-Sync-Checkpoint" &&
                                            scope.SyncVersion == 1 =>
                        new SyncFeedUpgradeRequired(),
                    _ => new SyncFeedUnavailable { Failure = SyncFailure.HttpStatus, Status = 409 }
                };
            }
            var advertised = checkpointHeader == "X-Venue-Sync-Checkpoint";
            // Every sync feed page refreshes the advertised batch size for the sale, so a page
            // without the header turns batching off.
            if (advertised) Advertised(scope, response);
            var upgradeRequired = false;
            if (advertised && response.Headers.TryGetValues(
                    "X-Venue-Sync-Upgrade-Required", out var values))
            {
                var value = values.ToArray();
                // The upgrade header must be exactly one value, "2", seen by a version 1 scope.
                // Any other form makes the whole page unavailable.
                if (value.Length != 1 || value[0] != "2" || scope.SyncVersion != 1) return new SyncFeedUnavailable();
                upgradeRequired = true;
            }
            // Authority pages always report version 1. Coverage is default when none was requested
            // and empty when requested but not served, so callers can tell the two apart.
            return new SyncFeedPage(body,
                response.Headers.TryGetValues(checkpointHeader, out var checkpoints)
                    ? checkpoints.ToImmutableArray() : ImmutableArray<string>.Empty,
                advertised ? scope.SyncVersion : 1, upgradeRequired,
                coverage is null ? default
                    : response.Headers.TryGetValues("X-Venue-Authority-Coverage", out var served)
                        ? served.ToImmutableArray() : ImmutableArray<string>.Empty);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception) when (timeout.IsCancellationRequested)
            { return new SyncFeedUnavailable { Failure = SyncFailure.Timeout }; }
        catch (HttpRequestException)
            { return new SyncFeedUnavailable { Failure = SyncFailure.Network }; }
        catch { return new SyncFeedUnavailable(); }	
    }

    public async ValueTask<ReadOnlyMemory<byte>> AuthorizeAsync(SyncScope scope,
        Guid representationId, string version, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Uses the injected TimeProvider, so tests can advance the 35-second budget. Linking lets
        // the catch blocks tell the deadline apart from caller cancellation.
        using var deadline = new CancellationTokenSource(AuthorizeDeadline, clock);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation, deadline.Token);
        try
        {
            using var request = MetadataRequest(HttpMethod.Post, scope,
                $"/api/venue-sync/sales/{scope.SaleId}/download-authorizations");
            request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(
                new { representationId, version }));
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // Checking again after each await makes a deadline that fires during a completed call
            // count as a timeout rather than a success.
            timeout.Token.ThrowIfCancellationRequested();
            Throttled(response);
            // Throttled handles 429, 5xx, 401 and 403 first; any other status besides 200 is
            // AuthorizeStatus.
            if (response.StatusCode != HttpStatusCode.OK) throw new SyncRefusedException(DownloadFailure.AuthorizeStatus);
            JsonResponse(response);
            var body = await BoundedBody(response, 16 * 1024, timeout.Token);
            timeout.Token.ThrowIfCancellationRequested();
            // The JSON body, at most 16 KiB, is returned as raw bytes without parsing.
            return body;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception) when (deadline.IsCancellationRequested) {
            throw new SyncRefusedException(DownloadFailure.AuthorizeTimeout); }
        catch (SyncRefusedException) { throw; }
        catch { throw new SyncRefusedException(); }	
    }

    /// <summary>
    /// Shared by the single and batch authorizers. A 429 carries any usable Retry-After, and 5xx is
    /// flagged as a server error.
    /// </summary>
    private static void Throttled(HttpResponseMessage response)
    {
        if (response.StatusCode == HttpStatusCode.TooManyRequests)
            throw new SyncRefusedException(DownloadFailure.AuthorizeThrottled) {
                RetryAfter = RetryAfter(response) };
        if ((int)response.StatusCode >= 500)
            throw new SyncRefusedException(DownloadFailure.AuthorizeStatus) { ServerError = true };
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new SyncRefusedException(DownloadFailure.AuthorizeDenied);
    }

    /// <summary>
    /// Only the delta-seconds form with one value of 1 to 6 digits is used, so the largest value is
    /// 999999 seconds and int.Parse cannot overflow. The HTTP-date form yields null.
    /// </summary>
    private static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        if (response.Headers.TryGetValues("Retry-After", out var values) &&
            values.ToArray() is { Length: 1 } single &&
            single[0] is { Length: > 0 and <= 6 } text &&
            text.All(char.IsAsciiDigit))
            return TimeSpan.FromSeconds(int.Parse(text, CultureInfo.InvariantCulture));
        return null;
    }

    /// <summary>
    /// The header must be one value of one or two ASCII digits in 1..64. For example "08" gives 8,
    /// while "0", "65" or two header values remove the sale's limit.
    /// </summary>
    private void Advertised(SyncScope scope, HttpResponseMessage response)
    {
        if (response.Headers.TryGetValues(BatchAuthorizeHeader, out var values) &&
            values.ToArray() is { Length: 1 } one &&
            one[0] is { Length: > 0 and <= 2 } text &&
            text.All(char.IsAsciiDigit) && int.Parse(text, CultureInfo.InvariantCulture) is var advertised &&
            advertised is >= 1 and <= 64)
            batchLimits[scope.SaleId] = advertised;
        else batchLimits.TryRemove(scope.SaleId, out _);
    }

    /// <summary>Current adaptive batch selection; never exceeds the advertisement.</summary>
    public int BatchLimit(SyncScope scope) =>
        batchLimits.TryGetValue(scope.SaleId, out var advertised) && !BatchingStopped(scope.SaleId)
            ? advertised : 0;

    /// <summary>
    /// An expired entry is kept so its Count still drives the next window.
    /// </summary>
    private bool BatchingStopped(int sale) =>
        batchStopped.TryGetValue(sale, out var stopped) && clock.GetTimestamp() < stopped.Until;

    /// <summary>
    /// The lock makes the check and the write atomic against other stops and against the reset
    /// after a successful batch. It returns false when a stop is already in force, so that window
    /// is neither extended nor counted twice.
    /// </summary>
    private bool StopBatching(int sale)
    {
        lock (batchStopped)
        {
            if (BatchingStopped(sale)) return false;
            var prior = batchStopped.TryGetValue(sale, out var current) ? current.Count : 0;
            var count = prior + 1;
            // The 15-minute base doubles with each consecutive stop: 15, 30, 60, then 120 minutes
            // for the fourth. The fifth would be 240 but is capped at 120. Capping the shift at 4
            // keeps the tick value from overflowing.
            var due = TimeSpan.FromTicks(Math.Min(MaximumBatchStopWindow.Ticks,
                BatchStopWindow.Ticks << Math.Min(count - 1, 4)));
            batchStopped[sale] = (clock.GetTimestamp() +
                (long)(due.TotalSeconds * clock.TimestampFrequency), count);
            return true;
        }
    }

    /// <summary>
    /// BatchStopped tells the caller whether this rejection started a new stop window.
    /// </summary>
    private SyncRefusedException Rejected(SyncScope scope) =>
        new(DownloadFailure.AuthorizeBatchRejected) { BatchStopped = StopBatching(scope.SaleId) };

    /// <summary>POST the batch authorizer. A malformed response, or the second consecutive
    /// timeout for a sale, is BatchRejected; a response saying the endpoint is absent
    /// stops batching for the sale and returns a default array.</summary>
    public async ValueTask<ImmutableArray<ReadOnlyMemory<byte>?>> AuthorizeBatchAsync(SyncScope scope,
        IReadOnlyList<(Guid Representation, string Version)> items, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        // Between 1 and 64 items with distinct representation ids are allowed. Distinctness
        // matters because response entries are matched to items by position and id.
        if (items.Count is < 1 or > 64 ||
            items.Select(i => i.Representation).Distinct().Count() != items.Count)
            throw new SyncRefusedException(DownloadFailure.AuthorizeBatchRejected);
        using var deadline = new CancellationTokenSource(BatchAuthorizeDeadline, clock);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation, deadline.Token);
        try
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(new { items =
                items.Select(i => new { representationId = i.Representation, version = i.Version }) });
            // The serialized request is refused above 16 KiB before any network call.
            if (body.Length > 16 * 1024) throw new SyncRefusedException(DownloadFailure.AuthorizeBatchRejected);
            using var request = MetadataRequest(HttpMethod.Post, scope,
                $"/api/venue-sync/sales/{scope.SaleId}/download-authorizations/batch");
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await client.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            timeout.Token.ThrowIfCancellationRequested();
            // These statuses mean the batch endpoint is absent. Batching is stopped and a default
            // ImmutableArray is returned, so callers must check IsDefault before falling back to
            // single authorizations.
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed
                or HttpStatusCode.NotImplemented)
            {
                StopBatching(scope.SaleId);
                return default;
            }
            Throttled(response);
            // A 400 counts as a rejection and stops batching, unlike other non-200 statuses, which
            // are AuthorizeStatus.
            if (response.StatusCode == HttpStatusCode.BadRequest)
                throw Rejected(scope);
            if (response.StatusCode != HttpStatusCode.OK)
                throw new SyncRefusedException(DownloadFailure.AuthorizeStatus);
            // Header, size and JSON failures on a 200 response are rethrown as batch rejections,
            // so each one also stops batching.
            try { JsonResponse(response); }
            catch (SyncRefusedException) { throw Rejected(scope); }
            byte[] outer;
            try { outer = await BoundedBody(response, 1024 * 1024, timeout.Token); }
            catch (SyncRefusedException) { throw Rejected(scope); }
            timeout.Token.ThrowIfCancellationRequested();
            JsonDocument document;
            try { document = JsonDocument.Parse(outer, new JsonDocumentOptions { MaxDepth = 16 }); }
            catch (JsonException) { throw Rejected(scope); }
            using (document)
            {
                var root = document.RootElement;
                // The root must be an object with only "authorizations", an array with exactly one
                // entry per requested item.
                if (root.ValueKind != JsonValueKind.Object ||
                    root.EnumerateObject().Count() != 1 ||
                    !root.TryGetProperty("authorizations", out var childrenElement) ||
                    childrenElement.ValueKind != JsonValueKind.Array || childrenElement.GetArrayLength() != items.Count)
                    throw Rejected(scope);
                var results = ImmutableArray.CreateBuilder<ReadOnlyMemory<byte>?>(items.Count);
                var index = 0;
                foreach (var child in childrenElement.EnumerateArray())
                {
                    // Entries must come back in request order: entry n must name the
                    // representation of item n in "D" format. For example, an entry naming the
                    // second item in first place rejects the whole batch.
                    if (child.ValueKind != JsonValueKind.Object ||
                        !child.TryGetProperty("representationId", out var representation) ||
                        representation.ValueKind != JsonValueKind.String ||
                        !Guid.TryParseExact(representation.GetString(), "D", out var parsed) ||
                        parsed != items[index].Representation) throw Rejected(scope);
                    // An error entry must have exactly the id and the error string. It yields null
                    // for that item, so one failed item does not fail the batch.
                    if (child.TryGetProperty("error", out var error))
                    {
                        if (child.EnumerateObject().Count() != 2 ||
                            error.ValueKind != JsonValueKind.String)
                            throw Rejected(scope);
                        results.Add(null);
                    }
                    else results.Add(System.Text.Encoding.UTF8.GetBytes(child.GetRawText()));
                    index++;
                }
                // A complete response clears the timeout count. The stop history is removed only
                // when no stop is in force, which resets the doubling for the next stop.
                batchTimeouts.TryRemove(scope.SaleId, out _);
                lock (batchStopped)
                    if (!BatchingStopped(scope.SaleId)) batchStopped.TryRemove(scope.SaleId, out _);
                return results.MoveToImmutable();
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
        catch (Exception) when (deadline.IsCancellationRequested)
        {
            // The first timeout for a sale returns AuthorizeTimeout. The second consecutive one
            // clears the count and rejects the batch, which also stops batching.
            if (batchTimeouts.AddOrUpdate(scope.SaleId, 1, (_, n) => n + 1) >= BatchTimeoutLimit)
            {
                batchTimeouts.TryRemove(scope.SaleId, out _);
                throw Rejected(scope);
            }
            throw new SyncRefusedException(DownloadFailure.AuthorizeTimeout);
        }
        catch (SyncRefusedException) { throw; }
        catch { throw new SyncRefusedException(); }
    }

    /// <summary>
    /// On success, the returned stream owns the response and the deadline, and disposing it
    /// releases them; on failure, both are disposed here.
    /// </summary>
    public async ValueTask<Stream> OpenAsync(DownloadAuthorization authorization,
        CancellationToken cancellation)
    {
        HttpResponseMessage? response = null;
        DownloadDeadline? deadline = null;
        try
        {
            cancellation.ThrowIfCancellationRequested();
            var url = authorization.DownloadUrl;
            var now = clock.GetUtcNow();
            // The URL must be https with no user info or fragment, and its scheme and authority
            // must equal one of the configured storage origins.
            if (!url.IsAbsoluteUri || url.Scheme != Uri.UriSchemeHttps || url.UserInfo != "" ||
                url.Fragment != "" || !storageOrigins.Contains(url.GetLeftPart(UriPartial.Authority)))
                throw new SyncRefusedException(DownloadFailure.RefusedOrigin);
            // The expiry must lie in the future and at most 300 seconds ahead. For example, at now
            // = 1000, ExpiresAt 1000 or 1301 is refused.
            if (authorization.ExpiresAt <= now.ToUnixTimeSeconds() ||
                authorization.ExpiresAt - now.ToUnixTimeSeconds() > 300)
                throw new SyncRefusedException(DownloadFailure.AuthorizationWindow);
            // The download budget is the smaller of the time left on the authorization and the
            // download timeout. For example, 200 seconds left with a 300-second timeout gives 200.
            var remaining = DateTimeOffset.FromUnixTimeSeconds(authorization.ExpiresAt) - now;
            deadline = new DownloadDeadline(clock, remaining < downloadTimeout ? remaining : downloadTimeout,
                cancellation);
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // If-Match ties the request to the authorized ETag, and the response ETag is compared
            // again below.
            request.Headers.IfMatch.ParseAdd(authorization.CloudETag);
            request.Headers.AcceptEncoding.Add(new StringWithQualityHeaderValue("identity"));
            response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
            deadline.Token.ThrowIfCancellationRequested();
            if (response.StatusCode != HttpStatusCode.OK)
                throw new SyncRefusedException(DownloadFailure.HttpStatus) { Status = (int)response.StatusCode };
            // Length, media type, absent encoding and ETag must all match the authorization before
            // any body byte is handed out.
            if (response.Content.Headers.ContentLength != authorization.Length ||
                !ServedMime(response.Content.Headers.ContentType?.ToString(), authorization.Mime) ||
                response.Content.Headers.ContentEncoding.Count != 0 ||
                response.Headers.ETag?.ToString() != authorization.CloudETag)
                throw new SyncRefusedException(DownloadFailure.RefusedHeaders);
            return new DownloadStream(await response.Content.ReadAsStreamAsync(deadline.Token), response, deadline, cancellation);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            response?.Dispose(); deadline?.Dispose(); throw;
        }
        catch (Exception caught)
        {
            // Any failure other than caller cancellation is thrown as the deadline's Refusal for
            // it when a deadline exists. Otherwise a SyncRefusedException passes through as it is,
            // and any other exception becomes a bare refusal.
            var refusal = deadline?.Refusal(caught) ?? caught as SyncRefusedException ?? new SyncRefusedException();
            response?.Dispose(); deadline?.Dispose(); throw refusal;
        }
    }

    /// <summary>
    /// Exact match is required, except that "image/jpg" is accepted for JPEG, and octet-stream
    /// matches case-insensitively with any parameters.
    /// </summary>
    internal static bool ServedMime(string? served, string expected) =>
        served == expected || expected == "image/jpeg" && served == "image/jpg" ||
        expected == OctetStream && MediaTypeHeaderValue.TryParse(served, out var parsed) &&
        string.Equals(parsed.MediaType, OctetStream, StringComparison.OrdinalIgnoreCase);

    private static void JsonResponse(HttpResponseMessage response)
    {
        // All metadata responses must be no-store.
        if (response.Content.Headers.ContentType?.MediaType != "application/json" ||
            response.Content.Headers.ContentEncoding.Count != 0 ||
            response.Headers.CacheControl?.NoStore != true) throw new SyncRefusedException();
    }

    /// <summary>
    /// A declared Content-Length above the cap is refused before reading. The body is then read in
    /// 8 KiB chunks, and the running total may never exceed the cap.
    /// </summary>
    private static async Task<byte[]> BoundedBody(HttpResponseMessage response, int maximum,
        CancellationToken ct)
    {
        long? total = response.Content.Headers.ContentLength;
        if (total > maximum) throw new SyncRefusedException();
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var rental = new byte[8192];
        while (true)
        {
            var count = await input.ReadAsync(rental, ct);
            // A declared length must be met exactly.
            if (count == 0)
            {
                // For example, a declared length of 100 with only 90 bytes received is refused;
                // with no declared length, any size up to the cap is accepted.
                if (total is not null && output.Length != total)
                    throw new SyncRefusedException();
                return output.ToArray();
            }
            if (output.Length + count > maximum) throw new SyncRefusedException();
            output.Write(rental, 0, count);
        }
    }

    /// <summary>
    /// Disposing the client also disposes its handler; the root is the copy made in the
    /// constructor.
    /// </summary>
    public void Dispose() { client.Dispose(); trustedRoot?.Dispose(); }

    /// <summary>
    /// Wraps the storage response body so that reads are bounded by the download deadline. Only the
    /// asynchronous read paths are supported.
    /// </summary>
    private sealed class DownloadStream : Stream
    {
        private Stream? input; private HttpResponseMessage? response;
        private DownloadDeadline? deadline; private CancellationToken shutdown;
        public DownloadStream(Stream input, HttpResponseMessage response,
            DownloadDeadline deadline, CancellationToken shutdown)
        { this.input = input; this.response = response; this.deadline = deadline; this.shutdown = shutdown; }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer,
            CancellationToken cancellationToken = default)
        {
            // Each read is cancelled either by the caller's token or by the download deadline.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadline!.Token);
            try
            {
                linked.Token.ThrowIfCancellationRequested();
                var count = await input!.ReadAsync(buffer, linked.Token);
                linked.Token.ThrowIfCancellationRequested();
                // Only reads that return data call Progress on the deadline. A zero-length read
                // marks the end of the body.
                if (count > 0) deadline.Progress();
                return count;
            }
            catch (OperationCanceledException) when
                (cancellationToken.IsCancellationRequested || shutdown.IsCancellationRequested)
            { throw; }
            catch (Exception error) { throw deadline!.Refusal(error); }
        }
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count,
            CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        protected override void Dispose(bool disposing)
        { if (disposing) { try { input!.Dispose(); } finally { try { response!.Dispose(); } finally { deadline!.Dispose(); } } } base.Dispose(disposing); }
        /// <summary>
        /// Synchronous reads are not supported, so only the asynchronous path applies the deadline.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void Flush() => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
