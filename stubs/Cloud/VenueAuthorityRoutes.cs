// Part of the cloud stand-in (see Program.cs): the venue-authority feed and its operator commands.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BelvoVio.Cloud;

/// <summary>
/// The venue authority: an append-only log of member-epoch bumps, revoked sessions and revoked key
/// ids (its sequence is the feed's watermark) and each venue's sale epochs, served to a paired
/// server as a paged snapshot and change feed; operator commands append to it.
/// </summary>
internal static partial class VenueAuthorityRoutes
{
    private const int PageSize = 256;
    /// <summary>A grant lives at most 12 hours, so a revocation is kept that long.</summary>
    private const long RetainSeconds = 12 * 60 * 60;

    /// <param name="assigned">The sales assigned to a venue with their epochs; each is listed from the start.</param>
    internal static void Map(WebApplication app, CloudState state, CloudCa ca, string stateDirectory,
        Func<Guid, IReadOnlyList<(int SaleId, long Epoch)>> assigned)
    {
        var authority = new StateFile<AuthorityData>(stateDirectory, "venue-authority.json");
        app.MapGet("/api/venue-authority/snapshot", (HttpContext http) => Feed(http, state, authority, assigned, true));
        app.MapGet("/api/venue-authority/changes", (HttpContext http) => Feed(http, state, authority, assigned, false));

        app.MapPost("/operator/authority/member-epoch", (MemberRequest request) => request.MemberId <= 0
            ? Results.BadRequest()
            : Results.Json(authority.Change(data => Append(data, new AuthorityEvent
            {
                Kind = "member-epoch", MemberId = request.MemberId, MemberEpoch = MemberEpoch(data, request.MemberId) + 1,
            }))));
        app.MapPost("/operator/authority/revoke-session", (SessionRequest request) => request.Sid == Guid.Empty
            ? Results.BadRequest()
            : Results.Json(authority.Change(data => Append(data, new AuthorityEvent
            {
                Kind = "session-revoked", Sid = request.Sid, RetainUntil = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + RetainSeconds,
            }))));
        var keys = GrantKey.Open(stateDirectory);
        app.MapPost("/operator/authority/revoke-kid", (KidRequest request) =>
        {
            if (request.Kid is null || !Regex.IsMatch(request.Kid, @"\A[A-Za-z0-9_-]{1,64}\z")) return Results.BadRequest();
            // A revoked signing key is replaced, so that new grants can still be issued.
            if (request.Kid == keys.Kid) keys.Rotate();
            return Results.Json(authority.Change(data => Append(data, new AuthorityEvent { Kind = "kid-revoked", Kid = request.Kid })));
        });
        app.MapPost("/operator/authority/sale-epoch", (SaleRequest request) => request.VenueId == Guid.Empty || request.SaleId <= 0
            ? Results.BadRequest()
            : Results.Json(authority.Change(data =>
            {
                var sale = Sale(data, request.VenueId, request.SaleId);
                sale.Epoch++;
                return new { venueId = sale.VenueId, saleId = sale.SaleId, saleEpoch = sale.Epoch.ToString(CultureInfo.InvariantCulture) };
            })));

        MapGrants(app, state, authority, keys);
        MapCertificates(app, state, ca, authority);
    }

    private static object Append(AuthorityData data, AuthorityEvent change)
    {
        change.Sequence = data.Events.Count + 1;
        data.Events.Add(change);
        var item = Item(change);
        item["sequence"] = change.Sequence.ToString(CultureInfo.InvariantCulture);
        return item;
    }

    private static long MemberEpoch(AuthorityData data, int memberId) =>
        data.Events.Where(e => e.Kind == "member-epoch" && e.MemberId == memberId).Select(e => e.MemberEpoch).DefaultIfEmpty(0).Max();

    /// <summary>A venue's sale, at epoch 1 when first named.</summary>
    private static SaleEpoch Sale(AuthorityData data, Guid venueId, int saleId)
    {
        var sale = data.SaleEpochs.FirstOrDefault(s => s.VenueId == venueId && s.SaleId == saleId);
        if (sale is null) data.SaleEpochs.Add(sale = new SaleEpoch { VenueId = venueId, SaleId = saleId, Epoch = 1 });
        return sale;
    }

    private static JsonObject Item(AuthorityEvent change) => change.Kind switch
    {
        "member-epoch" => new() { ["kind"] = change.Kind, ["memberId"] = change.MemberId, ["memberEpoch"] = change.MemberEpoch.ToString(CultureInfo.InvariantCulture) },
        "session-revoked" => new() { ["kind"] = change.Kind, ["sid"] = change.Sid.ToString("D"), ["retainUntil"] = change.RetainUntil },
        _ => new() { ["kind"] = change.Kind, ["kid"] = change.Kid },
    };

    /// <summary>
    /// One page. A snapshot folds the log up to a watermark W; changes list the log's entries after a
    /// checkpoint up to W. The cursor pins W, so every page of one read has the same binding:
    /// snapshot `gen.W.offset`, changes `gen.after` (the checkpoint) or `gen.after.W`.
    /// </summary>
    private static IResult Feed(HttpContext http, CloudState state, StateFile<AuthorityData> authority,
        Func<Guid, IReadOnlyList<(int SaleId, long Epoch)>> assigned, bool snapshot)
    {
        if (DeviceAuth.Find(state, http.Request) is not { } device) return Results.Unauthorized();
        var deployment = Deployment(state);
        var cursor = http.Request.Query["cursor"].ToString();
        if (!snapshot && cursor.Length == 0) return Results.BadRequest();
        var venueSales = assigned(device.VenueId);
        return authority.Read(data =>
        {
            var watermark = (long)data.Events.Count;
            var parts = cursor.Length == 0 ? [] : cursor.Split('.');
            var numbers = parts.Skip(1).Select(p => long.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : -1).ToArray();
            // A cursor of another generation or shape can only be answered by a new snapshot.
            if (!(snapshot ? parts.Length is 0 or 3 : parts.Length is 2 or 3)
                || parts.Length > 0 && parts[0] != data.Generation.ToString("N") || numbers.Any(n => n < 0 || n > watermark)
                || !snapshot && parts.Length == 3 && numbers[0] > numbers[1])
                return Results.Json(new { error = "snapshot-required" }, statusCode: StatusCodes.Status409Conflict);
            var pinned = parts.Length == 3 ? numbers[snapshot ? 0 : 1] : watermark;
            var start = snapshot ? parts.Length == 3 ? numbers[1] : 0 : numbers[0];
            var upTo = data.Events.Take((int)pinned).ToList();
            // Epochs and retain-until values only grow, so the snapshot's fold keeps each one's highest.
            var items = snapshot
                ? upTo.Where(e => e.Kind == "member-epoch").GroupBy(e => e.MemberId).Select(g => g.MaxBy(e => e.MemberEpoch)!).OrderBy(e => e.MemberId)
                    .Concat(upTo.Where(e => e.Kind == "session-revoked").GroupBy(e => e.Sid).Select(g => g.MaxBy(e => e.RetainUntil)!).OrderBy(e => e.Sid))
                    .Concat(upTo.Where(e => e.Kind == "kid-revoked").DistinctBy(e => e.Kid).OrderBy(e => e.Kid, StringComparer.Ordinal))
                : upTo;
            var page = items.Skip((int)start).Take(PageSize + 1).ToList();
            var more = page.Count > PageSize;
            if (more) page.RemoveAt(PageSize);
            var generation = data.Generation.ToString("N");
            string? next = !more ? null
                : snapshot ? $"{generation}.{pinned}.{start + PageSize}" : $"{generation}.{page[^1].Sequence}.{pinned}";
            var body = new JsonObject
            {
                ["v"] = 1, ["deployment"] = deployment, ["venueId"] = device.VenueId.ToString("D"),
                ["venueServerId"] = device.ServerId.ToString("D"), ["credentialRevision"] = device.CredentialRevision.ToString("D"),
                ["generation"] = data.Generation.ToString("D"), ["highWatermark"] = pinned.ToString(CultureInfo.InvariantCulture),
                ["authorityTime"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["saleEpochs"] = new JsonArray(data.SaleEpochs.Where(s => s.VenueId == device.VenueId).Select(s => (s.SaleId, s.Epoch))
                    .Concat(venueSales).GroupBy(s => s.SaleId, s => s.Epoch).OrderBy(g => g.Key)
                    .Select(g => (JsonNode)new JsonObject { ["saleId"] = g.Key, ["saleEpoch"] = g.Max().ToString(CultureInfo.InvariantCulture) }).ToArray()),
                ["nextCursor"] = next,
            };
            var rows = page.Select(e =>
            {
                var item = Item(e);
                if (!snapshot) item["sequence"] = e.Sequence.ToString(CultureInfo.InvariantCulture);
                return (JsonNode)item;
            }).ToArray();
            if (snapshot)
            {
                body["memberEpochDefault"] = "0";
                body["items"] = new JsonArray(rows);
            }
            else
            {
                body["changes"] = new JsonArray(rows);
                body["completeThrough"] = next is null ? pinned.ToString(CultureInfo.InvariantCulture) : null;
            }
            if (next is null) http.Response.Headers["X-Venue-Authority-Checkpoint"] = $"{generation}.{pinned}";
            if (http.Request.Headers["X-Venue-Authority-Coverage"] == "access-v1")
                http.Response.Headers["X-Venue-Authority-Coverage"] = "access-v1";
            return Results.Json(body);
        });
    }

    /// <summary>The deployment's name, the last part of its issuer (urn:belvovio:deployment:&lt;name&gt;).</summary>
    private static string Deployment(CloudState state) => state.Read(data => data.Issuer[(data.Issuer.LastIndexOf(':') + 1)..]);

    internal sealed record MemberRequest(int MemberId);
    internal sealed record SessionRequest(Guid Sid);
    internal sealed record KidRequest(string? Kid);
    internal sealed record SaleRequest(Guid VenueId, int SaleId);
}

internal sealed class AuthorityData
{
    public Guid Generation { get; set; } = Guid.NewGuid();
    public List<AuthorityEvent> Events { get; set; } = [];
    public List<SaleEpoch> SaleEpochs { get; set; } = [];
    public List<IssuedCertificate> Certificates { get; set; } = [];
}

internal sealed class AuthorityEvent
{
    public long Sequence { get; set; }
    public string Kind { get; set; } = "";
    public int MemberId { get; set; }
    public long MemberEpoch { get; set; }
    public Guid Sid { get; set; }
    public long RetainUntil { get; set; }
    public string? Kid { get; set; }
}

internal sealed class SaleEpoch
{
    public Guid VenueId { get; set; }
    public int SaleId { get; set; }
    public long Epoch { get; set; }
}

internal sealed class IssuedCertificate
{
    public Guid ServerId { get; set; }
    public string ChainPem { get; set; } = "";
    public DateTime NotAfterUtc { get; set; }
}
