/*
 * Fetches trusted cloud time and update payloads from the one compiled feed origin. ReadAsync(ct)
 * sends an uncached HEAD to the feed and pairs the server's Date header with the boot clock's
 * millisecond reading and boot id. ReadAsync(uri, maximum, ct) checks the URI against the feed
 * origin, then streams the body into memory under size, total-time and per-read idle limits. Both
 * methods share one HttpClient, which Dispose releases.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using BelvoVio.Server.Installation;

namespace BelvoVio.Updater;

#pragma warning disable CA1031

public sealed class DownloadsOrigin : IUpdaterCloudTime, IDisposable
{
    private readonly IBootClock clock;
    private readonly HttpClient client;

    public DownloadsOrigin(IBootClock clock) : this(clock, CreateHandler())
    {
    }

    internal DownloadsOrigin(IBootClock clock, HttpMessageHandler handler)
    {
        this.clock = clock;
        client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>
    /// A redirect arrives as a non-200 status and is refused rather than followed. Compressed
    /// bodies are not decoded.
    /// </summary>
    internal static SocketsHttpHandler CreateHandler() => new()
    {
        AllowAutoRedirect = false,
        UseProxy = false,
        UseCookies = false,
        AutomaticDecompression = DecompressionMethods.None,
        ConnectTimeout = TimeSpan.FromSeconds(15),
    };

    public static Uri RequireOrigin(string value)
    {
        // For example, a non-443 port or a user@ prefix on the feed host fails here.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != Feed.Host
            || uri.Port != 443 || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0)
            throw new UpdateRefused("trustRefused");
        return uri;
    }

    public async Task<CloudTimeSample> ReadAsync(CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Head, Feed);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A positive Age means a cache answered, so its Date may be old.
        if (response.StatusCode != HttpStatusCode.OK || response.Headers.Date is not { } date
            || response.Headers.Age is { Ticks: > 0 })
            throw new UpdateRefused("authorityStale");
        // The boot clock is read after the headers arrive, so the sample pairs the server time
        // with the local time of receipt.
        return new CloudTimeSample(date, clock.Milliseconds, clock.BootId);
    }

    public async Task<byte[]> ReadAsync(Uri uri, int maximum, CancellationToken ct)
    {
        RequireOrigin(uri.AbsoluteUri);
        using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        // A missing Content-Length makes this comparison false, so such bodies are limited only by
        // the read loop.
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentEncoding.Count != 0
            || response.Content.Headers.ContentLength > maximum)
            throw new UpdateRefused("trustRefused");

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromMinutes(15));
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var output = new MemoryStream();
        var buffer = new byte[65536];
        while (true)
        {
            // A fresh idle source is made for each read, so the 30 seconds restart at every read.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(timeout.Token);
            idle.CancelAfter(TimeSpan.FromSeconds(30));
            var read = await input.ReadAsync(buffer, idle.Token);
            if (read == 0)
                break;
            // With maximum 100, 90 bytes buffered and a 20-byte read, 110 exceeds 100 and is
            // refused before writing.
            if (output.Length + read > maximum)
                throw new UpdateRefused("capacityLow");
            output.Write(buffer, 0, read);
        }

        // A body shorter or longer than the declared length is refused.
        if (response.Content.Headers.ContentLength is { } length && output.Length != length)
            throw new UpdateRefused("trustRefused");
        return output.ToArray();
    }

    public void Dispose() => client.Dispose();

    public static readonly Uri Feed = new(ChannelIdentity.Compiled.UpdateFeed);
}
