/*
 * Wraps one HttpClient for the venue API origin, attaching a shape-checked device credential to
 * each request. Send serves the key, registration and telemetry calls with per-mode status rules,
 * and ExchangeAsync serves generic calls whose success codes the caller picks, returning a Reply.
 * Each accepted response must carry a Date header and no content encoding, and its body is read
 * under a 32 KiB cap; the Date and the monotonic start time are then fed to the shared
 * VenueCloudClock. RegisterAsync steps down through feature tiers when the server rejects its
 * fields, and VenueWire enforces strict JSON shapes.
 */
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using BelvoVio.Venue.Serving;
using BelvoVio.Server.Installation;

namespace BelvoVio.Venue.Runtime;

[SuppressMessage("Major Code Smell", "S3267:Loops should be simplified with LINQ expressions", Justification = "JSON parsing")]
internal sealed class VenueDeviceApi : IDisposable
{
    /// <summary>
    /// Cap on any response body read through Bounded and the default cap on ExchangeAsync payloads;
    /// ExchangeAsync lets a caller raise its payload cap to at most this plus 16 KiB, 49152 bytes.
    /// </summary>
    internal const int MaximumBodyBytes = 32 * 1024;
    /// <summary>
    /// Limit for telemetry request bodies, also reused as the read chunk size in Bounded.
    /// </summary>
    internal const int MaximumTelemetryBodyBytes = 4096;
    /// <summary>
    /// Accepts "tvv_", 32 lowercase hex digits, a dot, then 43 base64url characters; the fixed
    /// length is what lets ValidCredential call Substring without a range check.
    /// </summary>
    private static readonly Regex CredentialShape = new("\\Atvv_[0-9a-f]{32}\\.[A-Za-z0-9_-]{43}\\z", RegexOptions.CultureInvariant);
    /// <summary>
    /// Server error codes are surfaced only when they are lowercase identifiers of 1 to 64
    /// characters; anything else leaves the error null.
    /// </summary>
    private static readonly Regex ErrorToken = new("\\A[a-z][a-z0-9_]{0,63}\\z", RegexOptions.CultureInvariant);
    private readonly HttpClient http;
    private readonly Func<string?> credential;
    private readonly VenueCloudClock clock;
    private readonly Func<Exception> refuse;
    /// <summary>
    /// 0 or 1, flipped with Interlocked so the unsupported callback fires at most once per
    /// instance, even across concurrent registrations.
    /// </summary>
    private int fallbackLogged;
    internal static string ApiOrigin => ChannelIdentity.Compiled.ApiOrigin;

    /// <summary>
    /// Redirects, cookies, proxies and decompression are all off; with decompression off, any
    /// Content-Encoding header stays visible and is refused later. MaxResponseHeadersLength is in
    /// kilobytes, so headers are capped at 16 KiB.
    /// </summary>
    internal static SocketsHttpHandler SystemHandler() => new()
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseProxy = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(5),
        MaxResponseHeadersLength = 16,
    };

    /// <summary>
    /// The HttpClient owns and disposes the handler; its 10 second timeout sits alongside the
    /// per-request 10 second deadlines below.
    /// </summary>
    internal VenueDeviceApi(Func<string?> credential, VenueCloudClock clock, HttpMessageHandler? handler = null,
        Func<Exception>? refuse = null)
    {
        this.credential = credential;
        this.clock = clock;
        this.refuse = refuse ?? VenueRuntimeRefusal.Create;
        http = new HttpClient(handler ?? SystemHandler(),
            disposeHandler: true) { Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>
    /// The 32 hex digits after the prefix must parse as a non-empty GUID in "N" format; when server
    /// is given, that GUID must equal it, pinning the credential to one server.
    /// </summary>
    internal static bool ValidCredential(string? value, Guid? server = null) =>
        value is not null && CredentialShape.IsMatch(value) &&
        Guid.TryParseExact(value.Substring(4, 32), "N", out var guid) && guid != Guid.Empty &&
        (server is null || guid == server.Value);

    /// <summary>
    /// The credential delegate is read on each request, so a changed value is used on the next
    /// call; a missing or malformed one throws the refusal before anything is sent.
    /// </summary>
    private string Credential()
    {
        var value = credential();
        if (value is null || !ValidCredential(value)) throw refuse();
        return value;
    }

    private HttpRequestMessage Request(HttpMethod method, string path, byte[]? payload)
    {
        var request = new HttpRequestMessage(method, ApiOrigin + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("VenueDevice", Credential());
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (payload is not null)
            request.Content = new ByteArrayContent(payload) { Headers = { ContentType = new("application/json") } };
        return request;
    }

    /// <summary>
    /// Reads in 4096-byte chunks and refuses as soon as the total would pass 32768 bytes,
    /// regardless of any Content-Length; eight full chunks (32768 bytes) pass, and one more byte
    /// refuses.
    /// </summary>
    private static async Task<byte[]> Bounded(HttpResponseMessage response, Func<Exception> refuse,
        CancellationToken cancellation)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellation);
        using var output = new MemoryStream();
        var buffer = new byte[MaximumTelemetryBodyBytes];
        int count;
        while ((count = await stream.ReadAsync(buffer, cancellation)) != 0)
        {
            if (output.Length + count > MaximumBodyBytes) throw refuse();
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }

    private async Task<byte[]> Send(HttpMethod method, string path, object? payload,
        CancellationToken cancellation, Mode mode = Mode.Standard)
    {
        byte[]? body = null;
        if (payload is not null)
        {
            // Raw memory is sent as given; any other payload is serialized to UTF-8 JSON.
            body = payload is ReadOnlyMemory<byte> memory ? memory.ToArray() : JsonSerializer.SerializeToUtf8Bytes(payload);
            if (mode == Mode.Telemetry && body.Length > MaximumTelemetryBodyBytes) throw refuse();
        }
        using var request = Request(method, path, body);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        // Taken before sending so the clock can relate the server Date to the local round trip.
        var start = clock.Monotonic;
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        // Telemetry turns every non-200 status into VenueApiStatus with its Retry-After delta,
        // ahead of the header checks.
        if (mode == Mode.Telemetry && response.StatusCode != HttpStatusCode.OK)
            throw new VenueApiStatus((int)response.StatusCode, response.Headers.RetryAfter?.Delta);
        // A registration 400 carrying a JSON or problem+json body is read and classified below
        // instead of being refused outright.
        var legacyRejection = mode == Mode.Registration && response.StatusCode == HttpStatusCode.BadRequest &&
                              response.Content.Headers.ContentType?.MediaType is "application/json"
                                  or "application/problem+json";
        // Refuses when the status is neither 200 nor a classified rejection, when Date is missing,
        // when a non-rejection isn't application/json, or when any content encoding or a declared
        // length above 32 KiB appears.
        if (response.StatusCode != HttpStatusCode.OK && !legacyRejection || response.Headers.Date is not { } date ||
            !legacyRejection && response.Content.Headers.ContentType?.MediaType != "application/json" ||
            response.Content.Headers.ContentEncoding.Count > 0 ||
            response.Content.Headers.ContentLength > MaximumBodyBytes)
            throw refuse();
        var result = await Bounded(response, refuse, deadline.Token);
        // Feature-list rejection and unknown-field rejection map to the private marker exceptions
        // RegisterAsync retries on; any other 400 is refused, and the clock is not updated for
        // rejections.
        if (legacyRejection)
        {
            if (FeaturesInvalid(result)) throw new UnsupportedRegistrationFeatures();
            if (UnknownRegistrationFields(result)) throw new UnsupportedRegistrationSignals();
            throw refuse();
        }
        clock.Observe(date, start);
        return result;
    }

    internal async Task<Reply> ExchangeAsync(HttpMethod method, string path, byte[]? payload,
        IReadOnlySet<int> success, CancellationToken cancellation, string? ifNoneMatch = null,
        string? mediaType = null, string? capabilities = null,
        int maximumPayload = MaximumBodyBytes)
    {
        // maximumPayload must lie in 1..49152, and a payload longer than it is refused before the
        // credential is even read.
        if (maximumPayload is < 1 or > MaximumBodyBytes + 16 * 1024 || payload?.Length > maximumPayload) throw refuse();
        using var request = Request(method, path, payload);
        if (mediaType is not null) request.Headers.Accept.Add(new(mediaType));
        if (capabilities is not null) request.Headers.TryAddWithoutValidation("X-Venue-Capabilities", capabilities);
        if (ifNoneMatch is not null) request.Headers.TryAddWithoutValidation("If-None-Match", ifNoneMatch);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        var start = clock.Monotonic;
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
        int status = (int)response.StatusCode;
        // Statuses outside the caller's success set always end in VenueApiStatus; the body only
        // contributes an error token and, for 400, the raw bytes.
        if (!success.Contains(status))
        {
            string? error = null;
            byte[]? problem = null;
            // The body is read only if it is JSON or problem+json, unencoded, and either
            // undeclared in length or declared at 32 KiB or less.
            if (response.Content.Headers.ContentType?.MediaType is "application/json" or "application/problem+json" &&
                response.Content.Headers.ContentEncoding.Count == 0 &&
                response.Content.Headers.ContentLength is null or <= MaximumBodyBytes)
            {
                // Caller cancellation propagates; read refusals, deadline timeouts and malformed
                // JSON are swallowed so the status exception still carries the status and
                // Retry-After.
                try
                {
                    var content = await Bounded(response, refuse, deadline.Token);
                    // Assigned before parsing, so a 400 body is kept for the caller even when it
                    // is not valid JSON.
                    if (status == 400) problem = content;
                    using var document = JsonDocument.Parse(content, new() { MaxDepth = 4 });
                    if (document.RootElement.ValueKind == JsonValueKind.Object &&
                        document.RootElement.TryGetProperty("error", out var value) &&
                        value.ValueKind == JsonValueKind.String &&
                        value.GetString() is { } parsed && ErrorToken.IsMatch(parsed))
                        error = parsed;
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { throw; }
                catch { }
            }
            throw new VenueApiStatus(status, response.Headers.RetryAfter?.Delta, error, problem);
        }
        // Success responses face the same Date, encoding and length checks as Send.
        if (response.Headers.Date is not { } date || response.Content.Headers.ContentEncoding.Count > 0 ||
            response.Content.Headers.ContentLength > MaximumBodyBytes) throw refuse();
        var body = Array.Empty<byte>();
        // A 304 carries no body, so the Reply body stays empty and no content type is required.
        if (status != 304)
        {
            var mime = response.Content.Headers.ContentType?.MediaType;
            // application/json is always accepted; the caller's extra mediaType is accepted in
            // addition.
            if (mime != "application/json" && (mediaType is null || mime != mediaType)) throw refuse();
            body = await Bounded(response, refuse, deadline.Token);
        }
        clock.Observe(date, start);
        var tag = response.Headers.ETag?.Tag;
        // The header is passed on only when it appears exactly once; repeated or absent values
        // give null.
        var stateExpires = response.Headers.TryGetValues("Venue-State-Expires",
                               out var values) && values.Count() == 1
            ? values.Single()
            : null;
        return new(status, body, tag, stateExpires);
    }

    /// <summary>
    /// True when the validation error list for $.features or $.upgradeRequired holds the exact
    /// message the server gives for a property it cannot map, meaning the server lacks those
    /// fields; malformed JSON gives false.
    /// </summary>
    private static bool UnknownRegistrationFields(byte[] body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            VenueWire.NoDuplicates(root);
            if (!root.TryGetProperty("errors", out var errors) ||
                errors.ValueKind != JsonValueKind.Object) return false;
            foreach (var field in new[] { "features", "upgradeRequired" })
            {
                if (!errors.TryGetProperty("$." + field, out var values) ||
                    values.ValueKind != JsonValueKind.Array) continue;
                var expected = "The JSON property '" + field +
                               "' could not be mapped to any .NET member contained in type " +
                               "'TwRepository.Services.Venue.VenueDiscoveryPublish'.";
                if (values.EnumerateArray().Any(value => value.ValueKind == JsonValueKind.String &&
                                                         value.GetString() == expected)) return true;
            }
        }
        catch (JsonException) { }
        return false;
    }

    /// <summary>
    /// Markers raised only by Send's registration path and caught only by RegisterAsync.
    /// </summary>
    private sealed class UnsupportedRegistrationSignals : Exception;
    private sealed class UnsupportedRegistrationFeatures : Exception;

    internal static bool FeaturesInvalid(byte[] body) => ExactError(body, "venue_features_invalid");
    internal static bool TelemetryRefused(byte[] body) => ExactError(body, "venue_telemetry_refused");

    /// <summary>
    /// True only for an object with exactly one member, "error", whose string equals expected;
    /// duplicate names are turned into JsonException so they yield false, as do null or oversized
    /// bodies.
    /// </summary>
    private static bool ExactError(byte[] body, string expected)
    {
        if (body is null || body.Length > MaximumBodyBytes) return false;
        try
        {
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            VenueWire.NoDuplicates(root, () => new JsonException());
            return root.ValueKind == JsonValueKind.Object && root.EnumerateObject().Count() == 1 &&
                   root.TryGetProperty("error", out var value) && value.ValueKind == JsonValueKind.String &&
                   value.GetString() == expected;
        }
        catch (JsonException) { return false; }
    }

    /// <summary>
    /// Body is empty for 304; ETag and StateExpires are raw header values or null.
    /// </summary>
    internal sealed record Reply(int Status, byte[] Body, string? ETag, string? StateExpires);

    private static string[] RegistrationFeatures(VenueRegistrationSignals signals, int tier) =>
        VenueFeatures.Registration(signals.Stills, signals.Browser, tier);

    internal async Task<ImmutableDictionary<string, ServingPublicKey>> KeysAsync(CancellationToken cancellation)
    {
        return ParseKeys(await Send(HttpMethod.Get, "/api/venue-grants/jwks", null, cancellation), refuse);
    }

    /// <summary>
    /// The root must be exactly {"keys": [...]} with 1 to 32 entries, each with exactly seven
    /// string fields naming an EC P-256 ES256 signing key; duplicate kids are refused.
    /// </summary>
    internal static ImmutableDictionary<string, ServingPublicKey> ParseKeys(byte[] body,
        Func<Exception>? refusal = null)
    {
        var refuse = refusal ?? VenueRuntimeRefusal.Create;
        if (body.Length > MaximumBodyBytes) throw refuse();
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        VenueWire.NoDuplicates(root, refuse);
        VenueWire.Fields(root, refuse, "keys");
        var rows = root.GetProperty("keys");
        if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() is < 1 or > 32) throw refuse();
        var builder = ImmutableDictionary.CreateBuilder<string, ServingPublicKey>();
        foreach (var row in rows.EnumerateArray())
        {
            VenueWire.Fields(row, refuse, "kid", "x", "y", "kty", "crv", "alg", "use");
            string Value(string name) => row.GetProperty(name).GetString() ?? throw refuse();
            var kid = Value("kid");
            if (!Regex.IsMatch(kid, "\\A[A-Za-z0-9_-]{1,64}\\z") || Value("kty") != "EC" || Value("crv") != "P-256" ||
                Value("alg") != "ES256" || Value("use") != "sig") throw refuse();
            // 43 base64url characters plus one "=" decode to 32 bytes; re-encoding and comparing
            // rejects non-canonical forms whose two spare trailing bits are not zero.
            static byte[] Raw(string value, Func<Exception> refuse)
            {
                if (!Regex.IsMatch(value, "\\A[A-Za-z0-9_-]{43}\\z")) throw refuse();
                var bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + "=");
                if (Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') != value)
                    throw refuse();
                return bytes;
            }
            var x = Value("x"); var y = Value("y");
            // Built only to have the platform import the point; the object is disposed, and only
            // the kid and the encoded coordinates are stored.
            using var ecdsa = ECDsa.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new() { X = Raw(x, refuse), Y = Raw(y, refuse) }
            });
            if (builder.ContainsKey(kid)) throw refuse();
            builder.Add(kid, new(kid, x, y));
        }
        return builder.ToImmutable();
    }

    internal async Task<long> RegisterAsync(string? lanAddress, int lanPort, VenueRegistrationSignals? signals,
        Action? unsupported, CancellationToken cancellation)
    {
        // This deadline spans every retry, so all registration attempts together get 10 seconds,
        // each also bounded by Send's own deadline.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        object minimal = new { LanAddress = lanAddress, LanPort = lanPort };
        // Tier 0 sends the fullest feature set; tier 3 sends only the LAN address and port.
        // Without signals the loop starts at tier 3.
        var tier = signals is null ? 3 : 0;
        byte[] body;
        while (true)
        {
            try
            {
                object payload = tier == 3
                    ? minimal
                    : new
                    {
                        LanAddress = lanAddress,
                        LanPort = lanPort,
                        Features = RegistrationFeatures(signals!, tier),
                        UpgradeRequired = signals!.UpgradeRequired,
                    };
                // Tier 3 uses Standard mode, so a 400 there is refused rather than classified, and
                // the loop ends by exception instead of retrying.
                body = await Send(HttpMethod.Put, "/api/venue-discovery/registration", payload, deadline.Token,
                    tier == 3 ? Mode.Standard : Mode.Registration);
                break;
            }
            catch (UnsupportedRegistrationFeatures) when (tier < 3)
            {
                // Feature-list rejection retries one tier lower.
                if (Interlocked.Exchange(ref fallbackLogged, 1) == 0) unsupported?.Invoke();
                ++tier;
            }
            catch (UnsupportedRegistrationSignals) when (tier < 3)
            {
                if (Interlocked.Exchange(ref fallbackLogged, 1) == 0) unsupported?.Invoke();
                // Unknown-field rejection skips straight to the minimal payload, since any tier
                // would still send the unmapped fields.
                tier = 3;
            }
        }
        using var document = JsonDocument.Parse(body);
        VenueWire.NoDuplicates(document.RootElement, refuse);
        VenueWire.Fields(document.RootElement, refuse, "expiresUtc");
        // The body must be exactly {"expiresUtc": ...}; the date is converted to Unix
        // milliseconds.
        var value = document.RootElement.GetProperty("expiresUtc").GetDateTimeOffset().ToUnixTimeMilliseconds();
        var sample = clock.ReadCurrent() ?? throw refuse();
        // Expiry must fall within the next five minutes of clock time; with a latest reading of
        // 1,000,000 and expiry 1,120,000 the method returns 120000 milliseconds.
        if (value <= sample.LatestUnixMilliseconds || value > sample.LatestUnixMilliseconds + 300000) throw refuse();
        return value - sample.LatestUnixMilliseconds;
    }

    /// <summary>
    /// Posts raw bytes capped at 4096; any non-200 surfaces as VenueApiStatus, and the 200 response
    /// is returned unparsed.
    /// </summary>
    internal Task<byte[]> TelemetryAsync(string path, ReadOnlyMemory<byte> body, CancellationToken cancellation)
        => Send(HttpMethod.Post, path, body, cancellation, Mode.Telemetry);

    public void Dispose() => http.Dispose();

    private enum Mode { Standard, Registration, Telemetry }
}

internal static class VenueWire
{
    /// <summary>
    /// JsonDocument keeps duplicate property names, so this walks every object and array and
    /// refuses any repeat; comparison is ordinal, so "a" and "A" count as distinct.
    /// </summary>
    internal static void NoDuplicates(JsonElement element, Func<Exception>? refusal = null)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in element.EnumerateObject())
            {
                if (!names.Add(item.Name))
                    throw (refusal ?? VenueRuntimeRefusal.Create)();
                NoDuplicates(item.Value, refusal);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (var child in element.EnumerateArray()) NoDuplicates(child, refusal);
    }

    /// <summary>
    /// Requires an object whose member count equals names.Length and whose every name is listed; a
    /// repeated name could satisfy the count with a field missing, which is why callers run
    /// NoDuplicates first.
    /// </summary>
    internal static void Fields(JsonElement value, Func<Exception>? refusal = null, params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object || value.EnumerateObject().Count() != names.Length ||
            value.EnumerateObject().Any(p => !names.Contains(p.Name)))
            throw (refusal ?? VenueRuntimeRefusal.Create)();
    }
}
