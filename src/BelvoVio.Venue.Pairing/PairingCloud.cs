/*
 * Sends the venue-pairing check and confirm requests as JSON POSTs to the compiled API origin and
 * returns tightly bounded response bodies. Check and Confirm each serialize their request and pass
 * it to Post. Post sends it, records the status in the optional trace and turns throttling and
 * rejection statuses into their own exceptions. It refuses any other response unless it has the
 * expected status, no-store caching, a JSON type, no content encoding and at most 4096 bytes. Post
 * zeroes the request body and its read buffer when it finishes, and Check zeroes the raw response
 * after parsing it.
 */
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using BelvoVio.LocalChannel;

namespace BelvoVio.Venue.Pairing;

internal sealed class PairingCloud : IPairingCloud, IDisposable
{
    private readonly HttpClient http;
    private readonly IClosedTrace? trace;

    /// <summary>
    /// Redirects, cookies, proxies and automatic decompression are all off, so a response is taken
    /// exactly as the origin sent it. MaxResponseHeadersLength is counted in kilobytes.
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

    internal PairingCloud(IClosedTrace? trace = null) : this(SystemHandler(), trace) { }

    internal PairingCloud(HttpMessageHandler handler, IClosedTrace? trace = null)
    {
        http = new(handler) { Timeout = TimeSpan.FromSeconds(30) };
        this.trace = trace;
    }

    /// <summary>
    /// Only the endpoint name and outcome are recorded. Any exception from the trace other than
    /// out-of-memory is swallowed, so tracing cannot break a request.
    /// </summary>
    private void Note(string path, string what)
    {
        try
        {
            string endpoint = path.EndsWith("/check", StringComparison.Ordinal) ? "check"
                : path.EndsWith("/confirm", StringComparison.Ordinal) ? "confirm" : "post";
            trace?.Record($"cloud:{endpoint}:{what}");
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { }
    }

    public async Task<PairingChecked> Check(PairingCheckRequest request, CancellationToken cancellation)
    {
        byte[] body = JsonSerializer.SerializeToUtf8Bytes(new
        {
            code = request.Code,
            installationId = request.InstallationId,
            reservationKey = request.ReservationKey,
        });
        byte[] content = await Post("/api/venue-pairing/check", body, HttpStatusCode.OK, cancellation);
        // The raw response is zeroed whether parsing succeeds or throws.
        try { return PairingWire.Checked(content); }
        finally { CryptographicOperations.ZeroMemory(content); }
    }

    /// <summary>
    /// Confirm expects 201 Created and returns the body unparsed. When ServerName is null,
    /// serverName is left out of the JSON instead of being sent as null.
    /// </summary>
    public Task<byte[]> Confirm(PairingConfirmRequest request, CancellationToken cancellation) =>
        Post("/api/venue-pairing/confirm", request.ServerName is null
            ? JsonSerializer.SerializeToUtf8Bytes(new { pairingId = request.PairingId, code = request.Code, reservationKey = request.ReservationKey })
            : JsonSerializer.SerializeToUtf8Bytes(new { pairingId = request.PairingId, code = request.Code, reservationKey = request.ReservationKey, serverName = request.ServerName }),
            HttpStatusCode.Created, cancellation);

    private async Task<byte[]> Post(string path, byte[] body, HttpStatusCode expected, CancellationToken cancellation)
    {
        // The outer finally zeroes the caller's body array in place, so that array is unusable
        // after the call.
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Post, PairingOptions.ApiOrigin + path)
            {
                Content = new ByteArrayContent(body)
                {
                    Headers = { ContentType = new MediaTypeHeaderValue("application/json") },
                },
            };
            HttpResponseMessage sent;
            try
            {
                // ResponseHeadersRead returns once the headers arrive, so every header check below
                // runs before any body is read. A send failure is traced by token and rethrown
                // unchanged.
                sent = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation);
            }
            catch (Exception failure) when (failure is not OutOfMemoryException)
            {
                Note(path, "failed:" + ClosedToken.Of(failure));
                throw;
            }
            using HttpResponseMessage response = sent;
            Note(path, ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture));
            // 429 is tested first and maps to PairingThrottled, which is a PairingRejected
            // subtype, so a catch of PairingRejected also catches throttling. Other unexpected
            // responses become PairingRefusal.
            if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new PairingThrottled();
            if (response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound) throw new PairingRejected();
            // With no Content-Length, the length test is false, so the read loop alone bounds the
            // body.
            if (response.StatusCode != expected
                || response.Headers.CacheControl?.NoStore != true
                || response.Content.Headers.ContentType?.MediaType != "application/json"
                || response.Content.Headers.ContentEncoding.Count != 0
                || response.Content.Headers.ContentLength > 4096) throw new PairingRefusal();
            await using Stream stream = await response.Content.ReadAsStreamAsync(cancellation);
            // The buffer is one byte over the limit so that an oversize body shows up. A 5000-byte
            // body fills all 4097 slots and is refused, and an empty body leaves total at 0 and is
            // refused too.
            byte[] output = new byte[4097];
            int total = 0;
            try
            {
                while (total < output.Length)
                {
                    int count = await stream.ReadAsync(output.AsMemory(total), cancellation);
                    if (count == 0) break;
                    total += count;
                }
                if (total is < 1 or > 4096) throw new PairingRefusal();
                return output.AsSpan(0, total).ToArray();
            }
            finally { CryptographicOperations.ZeroMemory(output); }
        }
        finally { CryptographicOperations.ZeroMemory(body); }
    }

    public void Dispose() => http.Dispose();
}
