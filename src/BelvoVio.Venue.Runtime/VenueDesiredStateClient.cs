/*
 * Downloads, validates and polls a venue's desired sync state. A JSON body is checked field by
 * field and refused by throwing on any deviation, apart from a malformed downloadLanes value or
 * authority block, which is only marked as refused. The client fetches the body with a conditional
 * GET keyed by ETag and reads the expiry header. The poller calls the client on each step, keeps
 * the last accepted state under a lock, and returns the delay before the next step along with a
 * phase. CurrentPlan turns the kept state into a sale plan, syncing only while a trusted clock
 * shows the state unexpired.
 */
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using BelvoVio.Venue.Serving;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Venue.Runtime;

internal static class VenueDesiredStateWire
{
    internal const string Path = "/api/venue-sync/desired-state";
    internal const string V2MediaType =
        "application/vnd.belvovio.venue-desired-state.v2+json";
    /// <summary>
    /// Caps the sales array; an empty array is allowed.
    /// </summary>
    internal const int MaximumSales = 64;
    /// <summary>
    /// Used both as the body size limit in Parse and as the read limit passed to the device API.
    /// </summary>
    internal const int MaximumBytes = 32_768;
    /// <summary>
    /// Used when downloadLanes is absent or refused.
    /// </summary>
    internal const int DefaultDownloadLanes = 4;
    internal const int MaximumDownloadLanes = 8;
    /// <summary>
    /// Allowed sale states: only "active" sales become sync scopes, "finished" sales are dropped
    /// from the plan while syncing, and "invalid" requires a scheduleError.
    /// </summary>
    internal static readonly string[] States =
    [
        "active",
        "waiting",
        "paused",
        "finished",
        "suspended",
        "invalid"
    ];

    /// <summary>
    /// Exactly 43 base64url characters; the poller also requires the ETag to be this value in
    /// double quotes.
    /// </summary>
    static readonly Regex Revision = new(@"\A[A-Za-z0-9_-]{43}\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Starts with a lowercase letter and is at most 64 characters long.
    /// </summary>
    static readonly Regex Token = new(@"\A[a-z][A-Za-z0-9_]{0,63}\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Lowercase https origin with at least two dot-separated labels of 1 to 63 characters each,
    /// and no port, path or trailing slash.
    /// </summary>
    static readonly Regex Host = new(
        @"\Ahttps://[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?" +
        @"(?:\.[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?)+\z",
        RegexOptions.CultureInvariant);
    /// <summary>
    /// Only UTC "Z" timestamps, with whole seconds or up to seven fractional digits; numeric
    /// offsets fail to parse.
    /// </summary>
    static readonly string[] Rfc3339 =
    {
        "yyyy-MM-dd'T'HH:mm:ss'Z'",
        "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'"
    };

    internal static VenueDesiredState Parse(
        byte[] body, Guid venueId, Guid serverId, Guid credentialRevision,
        string issuer)
    {
        // The smallest possible object, "{}", is two bytes; nesting deeper than four levels makes
        // JsonDocument.Parse throw.
        if (body.Length is < 2 or > MaximumBytes) throw new VenueRuntimeRefusal();
        using JsonDocument document = JsonDocument.Parse(body,
            new JsonDocumentOptions { MaxDepth = 4 });
        JsonElement root = document.RootElement;
        VenueWire.NoDuplicates(root);
        if (root.ValueKind is not JsonValueKind.Object)
            throw new VenueRuntimeRefusal();
        // Only versions 1 and 2 are accepted, and only version 2 adds downloadLanes and authority
        // to the allowed field names.
        int version = Int(root, "v", 1, 2);
        bool hasLanes = version == 2 && root.TryGetProperty("downloadLanes", out _);
        bool hasAuthority = version == 2 &&
            root.TryGetProperty("authority", out _);
        string[] names = [.. new[]
        {
            "v", "revision", "venueId", "venueServerId", "credentialRevision",
            "deploymentIssuer", "generatedUtc", "expiresUtc", "pollSeconds",
            "syncProfile", "downloadOrigins", "sales"
        }, .. hasLanes
            ? new[] { "downloadLanes" }
            : Array.Empty<string>(), .. hasAuthority
            ? new[] { "authority" }
            : Array.Empty<string>()];
        VenueWire.Fields(root, names: names);
        // A malformed authority block yields null rather than throwing, so the document is still
        // accepted with the authority marked refused.
        FastAuthorityPolicy? authority = hasAuthority
            ? Authority(root.GetProperty("authority"))
            : null;
        int lanes = DefaultDownloadLanes;
        bool refusedLanes = false;
        // Out-of-range or non-integer lanes do not refuse the document: a value of 9 leaves lanes
        // at 4 and sets refusedLanes.
        if (hasLanes)
        {
            JsonElement candidate = root.GetProperty("downloadLanes");
            if (candidate.ValueKind is JsonValueKind.Number &&
                candidate.TryGetInt32(out int value) &&
                value is >= 1 and <= MaximumDownloadLanes) lanes = value;
            else refusedLanes = true;
        }
        string revision = Str(root, "revision");
        if (!Revision.IsMatch(revision)) throw new VenueRuntimeRefusal();
        Guid actualVenue = Id(root, "venueId");
        Guid actualServer = Id(root, "venueServerId");
        Guid actualRevision = Id(root, "credentialRevision");
        string actualIssuer = Str(root, "deploymentIssuer");
        // The document must name the exact venue, server, credential revision and issuer this
        // poller was built for; the issuer is compared ordinally.
        if (actualVenue != venueId || actualServer != serverId ||
            actualRevision != credentialRevision || actualIssuer != issuer)
            throw new VenueRuntimeRefusal();
        DateTimeOffset generatedUtc = Instant(root.GetProperty("generatedUtc"));
        DateTimeOffset expires = Instant(root.GetProperty("expiresUtc"));
        // Expiry must be strictly after generation and at most one hour later: generated at
        // 10:00:00Z, 11:00:00Z is accepted and 11:00:01Z is refused.
        if (expires <= generatedUtc ||
            expires > generatedUtc + TimeSpan.FromHours(1))
            throw new VenueRuntimeRefusal();
        // pollSeconds must fall in 30–600 and syncProfile in 1–4.
        int poll = Int(root, "pollSeconds", 30, 600);
        int profile = Int(root, "syncProfile", 1, 4);
        JsonElement origins = root.GetProperty("downloadOrigins");
        // Between 1 and 16 origins are allowed.
        if (origins.ValueKind is not JsonValueKind.Array ||
            origins.GetArrayLength() is < 1 or > 16) throw new VenueRuntimeRefusal();
        ImmutableArray<string> urls = origins.EnumerateArray()
            .Select(o => o.ValueKind is JsonValueKind.String
                ? o.GetString()!
                : throw new VenueRuntimeRefusal())
            .ToImmutableArray();
        // Each origin must match Host and be at most 270 characters, and no origin may repeat.
        if (urls.Any(o => !Host.IsMatch(o) || o.Length > 270) ||
            urls.Distinct(StringComparer.Ordinal).Count() != urls.Length)
            throw new VenueRuntimeRefusal();
        JsonElement sales = root.GetProperty("sales");
        if (sales.ValueKind is not JsonValueKind.Array ||
            sales.GetArrayLength() > MaximumSales) throw new VenueRuntimeRefusal();
        ImmutableArray<VenueDesiredSale>.Builder builder =
            ImmutableArray.CreateBuilder<VenueDesiredSale>();
        foreach (JsonElement element in sales.EnumerateArray())
        {
            if (element.ValueKind is not JsonValueKind.Object)
                throw new VenueRuntimeRefusal();
            string state = Str(element, "state");
            if (!States.Contains(state)) throw new VenueRuntimeRefusal();
            // The allowed keys depend on the state; scheduleError belongs only to "invalid" sales
            // and is read as required there.
            VenueWire.Fields(element, names: state is "invalid"
                ? new[] { "saleId", "assignmentRevision", "state",
                    "syncStartUtc", "purgeAfterUtc", "scheduleError" }
                : new[] { "saleId", "assignmentRevision", "state",
                    "syncStartUtc", "purgeAfterUtc" });
            string? scheduleError = null;
            if (state is "invalid")
            {
                scheduleError = Str(element, "scheduleError");
                if (!Token.IsMatch(scheduleError))
                    throw new VenueRuntimeRefusal();
            }
            // saleId must be positive, while the two timestamps may be JSON null.
            builder.Add(new VenueDesiredSale(Int(element, "saleId", 1, int.MaxValue),
                Id(element, "assignmentRevision"), state,
                NullableInstant(element.GetProperty("syncStartUtc")),
                NullableInstant(element.GetProperty("purgeAfterUtc")), scheduleError));
        }
        // Sale ids must be unique and strictly ascending: [3, 7, 12] passes, while [7, 3] and [3,
        // 3] are refused.
        int[] identities = builder.Select(s => s.SaleId).ToArray();
        if (identities.Distinct().Count() != identities.Length ||
            !identities.SequenceEqual(identities.Order()))
            throw new VenueRuntimeRefusal();
        // The authority block counts as refused only when present but rejected by Authority; its
        // raw text is kept so the poller can tell a changed refusal from a repeated one.
        return new VenueDesiredState(revision, actualVenue, actualServer,
            actualRevision, actualIssuer, generatedUtc, expires, poll, profile,
            urls, builder.ToImmutable(), lanes, refusedLanes, authority,
            hasAuthority && authority is null,
            hasAuthority && authority is null
                ? root.GetProperty("authority").GetRawText()
                : null);
    }

    /// <summary>
    /// Returns null, without throwing, unless the block has exactly the four expected keys, three
    /// Int32 millisecond numbers, and a coverage value of null (false) or "access-v1" (true). Any
    /// other coverage value yields null. Final range checks are left to
    /// FastAuthorityPolicy.TryCreate.
    /// </summary>
    internal static FastAuthorityPolicy? Authority(JsonElement block)
    {
        string[] names = { "pollMs", "readDeadlineMs", "freshnessMs", "coverage" };
        if (block.ValueKind is not JsonValueKind.Object ||
            block.EnumerateObject().Count() != names.Length ||
            block.EnumerateObject().Any(p => !names.Contains(p.Name))) return null;
        static int? Ms(JsonElement h) =>
            h.ValueKind is JsonValueKind.Number && h.TryGetInt32(out int value)
                ? value
                : null;
        JsonElement coverage = block.GetProperty("coverage");
        bool? membership = coverage.ValueKind is JsonValueKind.Null ? false :
            coverage.ValueKind is JsonValueKind.String &&
            coverage.GetString() is "access-v1" ? true : null;
        return Ms(block.GetProperty("pollMs")) is { } interval &&
            Ms(block.GetProperty("readDeadlineMs")) is { } deadline &&
            Ms(block.GetProperty("freshnessMs")) is { } freshness &&
            membership is { } access
                ? FastAuthorityPolicy.TryCreate(interval, deadline, freshness,
                    access)
                : null;
    }

    /// <summary>
    /// With sales 2 finished, 5 active and 9 paused, syncing gives scopes [5], ids {5, 9} and a
    /// lowest scope for 5. Not syncing gives no scopes, ids {2, 5, 9} and a lowest scope for 2.
    /// With no chosen sales the lowest scope is null.
    /// </summary>
    internal static VenueSalePlan Plan(VenueDesiredState state,
        bool syncing = true)
    {
        VenueDesiredSale[] chosen = state.Sales
            .Where(s => !syncing || s.State is not "finished").ToArray();
        // Combines the state's venue, server, credential revision and profile with the sale's id
        // and assignment revision.
        SyncScope Scope(VenueDesiredSale sale) => new(state.VenueId,
            state.VenueServerId, sale.SaleId, state.CredentialRevision,
            sale.AssignmentRevision, state.SyncProfile);
        return new VenueSalePlan(syncing
            ? state.Sales.Where(s => s.State is "active")
                .Select(Scope).ToImmutableArray() : ImmutableArray<SyncScope>.Empty,
            chosen.Select(s => s.SaleId).ToImmutableHashSet(), state.SyncProfile,
            state.DownloadOrigins, chosen.Length is 0 ? null : Scope(chosen.MinBy(s => s.SaleId)!),
            syncing, state.DownloadLanes, state.FastAuthority);
    }

    static string Str(JsonElement e, string name)
    {
        JsonElement value = e.GetProperty(name);
        return value.ValueKind is JsonValueKind.String
            ? value.GetString()! : throw new VenueRuntimeRefusal();
    }

    /// <summary>
    /// Non-number kinds, fractions such as 30.5, values beyond Int32 and values outside [min, max]
    /// all throw.
    /// </summary>
    static int Int(JsonElement e, string name, int min, int max)
    {
        JsonElement value = e.GetProperty(name);
        return value.ValueKind is JsonValueKind.Number && value.TryGetInt32(out int i) &&
            i >= min && i <= max ? i : throw new VenueRuntimeRefusal();
    }

    /// <summary>
    /// Only the canonical lowercase hyphenated form is accepted, because the text must equal the
    /// parsed Guid formatted back with "D". The empty Guid is refused.
    /// </summary>
    static Guid Id(JsonElement e, string name)
    {
        string text = Str(e, name);
        return Guid.TryParseExact(text, "D", out Guid id) &&
            id != Guid.Empty && text == id.ToString("D")
            ? id : throw new VenueRuntimeRefusal();
    }

    /// <summary>
    /// AssumeUniversal with AdjustToUniversal gives a zero offset; the client also runs the expiry
    /// header through this method.
    /// </summary>
    internal static DateTimeOffset Instant(JsonElement e)
    {
        if (e.ValueKind is not JsonValueKind.String)
            throw new VenueRuntimeRefusal();
        return DateTimeOffset.TryParseExact(e.GetString(), Rfc3339,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal |
            System.Globalization.DateTimeStyles.AdjustToUniversal, out var value)
            ? value : throw new VenueRuntimeRefusal();
    }

    /// <summary>
    /// JSON null maps to null, and any other kind must be a valid Instant.
    /// </summary>
    static DateTimeOffset? NullableInstant(JsonElement e) => e.ValueKind is JsonValueKind.Null
        ? null : Instant(e);

}

/// <summary>
/// A null Body means the server answered 304 and the cached state is being revalidated.
/// </summary>
internal sealed record VenueDesiredStateReply(byte[]? Body, string ETag,
    DateTimeOffset? Expires);

internal sealed class VenueDesiredStateClient(VenueDeviceApi api) :
    IVenueDesiredStateSource
{
    static readonly HashSet<int> Ok = new() { 200, 304 };

    /// <summary>
    /// Sends the stored etag, the v2 media type, the "authority-v1" capability and the byte limit,
    /// and accepts 200 or 304.
    /// </summary>
    public async Task<VenueDesiredStateReply> ReadAsync(string etag,
        CancellationToken cancellation)
    {
        VenueDeviceApi.Reply reply = await api.ExchangeAsync(HttpMethod.Get,
            VenueDesiredStateWire.Path, null, Ok, cancellation, etag,
            VenueDesiredStateWire.V2MediaType,
            VenueDesiredStatePoller.Capabilities,
            VenueDesiredStateWire.MaximumBytes);
        DateTimeOffset? expires = null;
        // The header text is wrapped as a JSON string so that the same strict Instant parser
        // checks it. A bad value throws out of ReadAsync, and the poller counts that as a failure.
        if (reply.StateExpires is { } text)
        {
            using var document = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(text));
            expires = VenueDesiredStateWire.Instant(document.RootElement);
        }
        return new VenueDesiredStateReply(reply.Status is 304 ? null : reply.Body,
            reply.ETag, expires);
    }
}

internal sealed class VenueDesiredStatePoller(IVenueDesiredStateSource source,
    Guid venueId, Guid serverId, Guid credentialRevision, string issuer,
    Func<DateTimeOffset?> trustedNow,
    Action<string>? note = null)
{
    internal static readonly TimeSpan CredentialPoll = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan MaximumBackoff = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan MinimumRateLimit = TimeSpan.FromSeconds(60);
    internal const string DownloadLanesRefused =
        "desired-state:download-lanes:refused";
    internal const string Capabilities = "authority-v1";
    internal const string AuthorityRefused =
        "desired-state:authority:refused";
    /// <summary>
    /// Guards last, expires and etag so that Last and CurrentPlan see a consistent state.
    /// </summary>
    readonly object gate = new();
    internal VenueDesiredPhase Phase { get; private set; }
    VenueDesiredState? last;
    DateTimeOffset? expires;
    string? etag;
    int failures;

    internal VenueDesiredState? Last
    {
        get
        {
            lock (gate) return last;
        }
    }

    /// <summary>
    /// Returns null before any state is accepted. Syncing is off after credential rejection, when
    /// trustedNow returns null, or once now reaches expires, but a plan is still returned.
    /// </summary>
    internal VenueSalePlan? CurrentPlan()
    {
        lock (gate)
        {
            if (last is null) return null;
            DateTimeOffset? now = trustedNow();
            bool syncing = Phase is not VenueDesiredPhase.CredentialRejected &&
                now is { } ready && expires is { } limit && ready < limit;
            return VenueDesiredStateWire.Plan(last, syncing);
        }
    }

    internal async Task<TimeSpan> StepAsync(CancellationToken cancellation)
    {
        VenueDesiredStateReply reply;
        // etag is null on the first step. Cancellation is rethrown only when the caller's token
        // asked for it, and any other unexpected exception becomes a backoff.
        try { reply = await source.ReadAsync(etag, cancellation); }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        { throw; }
        catch (VenueApiStatus e) when (e.Status is 401 or 403)
        {
            // Keeps the last state but stops syncing through CurrentPlan, retrying after five
            // minutes without growing the backoff.
            Phase = VenueDesiredPhase.CredentialRejected;
            return CredentialPoll;
        }
        catch (VenueApiStatus e) when (e.Status is 429)
        {
            // Retry-After is clamped to the range 60 seconds to one hour: 30 seconds gives 60
            // seconds, two hours gives one hour, and none gives 60 seconds.
            return e.RetryAfter is { } wait && wait > MinimumRateLimit
                ? wait > TimeSpan.FromHours(1) ? TimeSpan.FromHours(1) : wait
                : MinimumRateLimit;
        }
        catch { return Failed(); }
        bool candidateLanes = false;
        bool candidateAuthority = false;
        try
        {
            lock (gate)
            {
                if (reply.Body is null)
                {
                    // A 304 is accepted only with a prior state, an unchanged ETag, and an expiry
                    // no more than an hour past trusted now. When trusted time is unknown,
                    // MinValue plus one hour makes nearly any expiry fail.
                    if (last is null || reply.ETag != etag ||
                        reply.Expires is not { } revalidated ||
                        revalidated > (trustedNow() ?? DateTimeOffset.MinValue) +
                            TimeSpan.FromHours(1))
                        return Failed();
                    expires = revalidated;
                }
                else
                {
                    VenueDesiredState next = VenueDesiredStateWire.Parse(reply.Body,
                        venueId, serverId, credentialRevision, issuer);
                    // Ties the cache key to the body, so a mismatched ETag is treated as a failed
                    // read.
                    if (reply.ETag != "\"" + next.Revision + "\"") return Failed();
                    // A lanes refusal is noted once per new revision, and an authority refusal
                    // only when the refused block text differs from the previous one.
                    candidateLanes = next.DownloadLanesRefused &&
                        next.Revision != last?.Revision;
                    candidateAuthority = next.FastAuthorityRefused &&
                        next.FastAuthorityRefusedBlock != last?.FastAuthorityRefusedBlock;
                    last = next;
                    etag = reply.ETag;
                    expires = next.ExpiresUtc;
                }
                // Success, including a 304, resets the backoff and schedules the next step after
                // the current state's pollSeconds.
                failures = 0;
                Phase = VenueDesiredPhase.Current;
                return TimeSpan.FromSeconds(last!.PollSeconds);
            }
        }
        catch { return Failed(); }
        finally
        {
            // Runs in finally, after the lock is released, and swallows errors from the callback
            // so that a failing note cannot undo an accepted state.
            if (candidateLanes)
                try { note?.Invoke(DownloadLanesRefused); }
                catch { }
            if (candidateAuthority)
                try { note?.Invoke(AuthorityRefused); }
                catch { }
        }
    }

    /// <summary>
    /// The phase becomes Waiting when no state has ever been accepted, stays CredentialRejected if
    /// already set, and otherwise becomes Stale. Delays run 30, 60, 120 and 240 seconds, then 300
    /// from the fifth failure on, because the exponent stops at 4 and the cap is five minutes.
    /// </summary>
    TimeSpan Failed()
    {
        Phase = last is null ? VenueDesiredPhase.Waiting
            : Phase is VenueDesiredPhase.CredentialRejected ? Phase
            : VenueDesiredPhase.Stale;
        return TimeSpan.FromSeconds(Math.Min(MaximumBackoff.TotalSeconds,
            30 * Math.Pow(2, Math.Min(failures++, 4))));
    }
}
