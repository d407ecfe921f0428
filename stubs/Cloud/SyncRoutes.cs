// Part of the cloud stand-in (see Program.cs): the desired-state, venue-sync and storage routes.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Net.Http.Headers;

namespace BelvoVio.Cloud;

/// <summary>
/// Venue sync: the desired state of a device's venue (the sales assigned to it), and for each sale its
/// manifest, change feed and download authorizations, with the bytes on the storage origin
/// (https://127.0.0.1, port 443: the desired state's download origins carry no port) under short-lived
/// signed URLs. The sales come from <see cref="SaleCatalog"/>; operators assign them to venues.
/// </summary>
internal static class SyncRoutes
{
    internal const int StoragePort = 443;
    private const string StorageOrigin = "https://127.0.0.1";
    private const int PollSeconds = 30, Profile = 4, Lanes = 4, PageSize = 256, BatchSize = 64, MaximumSales = 64;
    private static readonly string[] States = ["active", "waiting", "paused", "finished", "suspended"];
    private static readonly byte[] UrlKey = RandomNumberGenerator.GetBytes(32);

    internal static SaleCatalog Map(WebApplication app, CloudState state, string stateDirectory, string salesDirectory)
    {
        var catalog = SaleCatalog.Open(stateDirectory, salesDirectory);

        app.MapGet("/operator/sales", () => Results.Json(catalog.Use(sales => sales.OrderBy(s => s.SaleId).Select(s => new
        {
            saleId = s.SaleId, folder = s.Folder, venueId = s.VenueId, state = s.State, assignmentRevision = s.AssignmentRevision,
            items = s.Items.Count(i => !i.Removed), sequence = s.Sequence,
        }).ToArray())));

        app.MapPut("/operator/sales/{saleId:int}", (int saleId, AssignmentRequest request) =>
        {
            if (request.VenueId == Guid.Empty || request.State is { } chosen && !States.Contains(chosen)) return Results.BadRequest();
            return catalog.Use<IResult>(sales =>
            {
                if (sales.FirstOrDefault(s => s.SaleId == saleId) is not { } sale) return Results.NotFound();
                if (sale.VenueId != request.VenueId)
                {
                    if (sales.Count(s => s.VenueId == request.VenueId) >= MaximumSales) return Results.Conflict();
                    sale.VenueId = request.VenueId;
                    sale.AssignmentRevision = Guid.NewGuid();
                }
                sale.State = request.State ?? "active";
                return Results.Json(new { saleId, assignmentRevision = sale.AssignmentRevision });
            }, change: true);
        });

        app.MapDelete("/operator/sales/{saleId:int}", (int saleId) => catalog.Use(sales =>
        {
            if (sales.FirstOrDefault(s => s.SaleId == saleId) is not { } sale) return Results.NotFound();
            sale.VenueId = null;
            return Results.NoContent();
        }, change: true));

        app.MapGet("/api/venue-sync/desired-state", (HttpContext http) =>
        {
            if (DeviceAuth.Find(state, http.Request) is not { } device) return Results.Unauthorized();
            var sales = catalog.Use(all => all.Where(s => s.VenueId == device.VenueId).OrderBy(s => s.SaleId).Take(MaximumSales)
                .Select(s => new { saleId = s.SaleId, assignmentRevision = s.AssignmentRevision, state = s.State,
                    syncStartUtc = (string?)null, purgeAfterUtc = (string?)null }).ToArray());
            var body = JsonSerializer.SerializeToNode(new
            {
                venueId = device.VenueId, venueServerId = device.ServerId, credentialRevision = device.CredentialRevision,
                deploymentIssuer = state.Read(data => data.Issuer), pollSeconds = PollSeconds, syncProfile = Profile,
                downloadOrigins = new[] { StorageOrigin }, sales, downloadLanes = Lanes,
                authority = new { pollMs = 5000, readDeadlineMs = 10000, freshnessMs = 30000, coverage = (string?)null },
            })!.AsObject();
            // The revision names the content, so an unchanged state revalidates with 304.
            var revision = PairingRoutes.Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(body.ToJsonString())));
            var now = DateTime.UtcNow;
            var expires = Instant(now.AddMinutes(10));
            http.Response.Headers.ETag = "\"" + revision + "\"";
            if (http.Request.Headers.IfNoneMatch == "\"" + revision + "\"")
            {
                http.Response.Headers["Venue-State-Expires"] = expires;
                return Results.StatusCode(StatusCodes.Status304NotModified);
            }
            body["v"] = 2;
            body["revision"] = revision;
            body["generatedUtc"] = Instant(now);
            body["expiresUtc"] = expires;
            return Results.Json(body);
        });

        app.MapGet("/api/venue-sync/sales/{saleId:int}/manifest", (HttpContext http, int saleId, string? cursor) =>
            ForSale(http, state, catalog, saleId, (device, sale) =>
            {
                var (high, offset) = (sale.Sequence, 0L);
                if (cursor is not null && !Cursor(cursor, sale, "m", 4, out high, out offset)) return SnapshotRequired();
                var items = sale.At(high).ToArray();
                var more = offset + PageSize < items.Length;
                var body = Binding(device, sale, high);
                body["entries"] = items.Skip((int)offset).Take(PageSize).Select(i => Entry(sale, i)).ToArray();
                body["nextCursor"] = more ? $"m.{sale.Generation:N}.{high}.{offset + PageSize}" : null;
                return Page(http, sale, body, more ? null : high);
            }));

        app.MapGet("/api/venue-sync/sales/{saleId:int}/changes", (HttpContext http, int saleId, string? cursor) =>
            ForSale(http, state, catalog, saleId, (device, sale) =>
            {
                // A checkpoint `c.<generation>.<through>` starts a poll at the sale's watermark; a page
                // cursor `c.<generation>.<through>.<high>` continues one, pinned to its watermark.
                long through = 0, high = sale.Sequence;
                if (cursor is null || !Cursor(cursor, sale, "c", 3, out through, out _) && !Cursor(cursor, sale, "c", 4, out through, out high))
                    return SnapshotRequired();
                var pending = sale.Log.Where(c => c.ItemRevision > through && c.ItemRevision <= high).ToArray();
                var more = pending.Length > PageSize;
                var page = pending.Take(PageSize).ToArray();
                var body = Binding(device, sale, high);
                body["changes"] = page.Select(c => c.Removed
                    ? (object)new { sequence = Text(c.ItemRevision), kind = "remove", representationId = c.RepresentationId, itemRevision = Text(c.ItemRevision) }
                    : new { sequence = Text(c.ItemRevision), kind = "upsert", entry = Entry(sale, c) }).ToArray();
                body["nextCursor"] = more ? $"c.{sale.Generation:N}.{page[^1].ItemRevision}.{high}" : null;
                body["completeThrough"] = more ? null : Text(high);
                return Page(http, sale, body, more ? null : high);
            }));

        app.MapPost("/api/venue-sync/sales/{saleId:int}/download-authorizations", (HttpContext http, int saleId, AuthorizationRequest request) =>
            ForSale(http, state, catalog, saleId, (_, sale) => Authorize(sale, request) is { } authorization
                ? Results.Json(authorization) : Results.Json(new { error = "not-found" }, statusCode: StatusCodes.Status404NotFound)));

        app.MapPost("/api/venue-sync/sales/{saleId:int}/download-authorizations/batch", (HttpContext http, int saleId, BatchRequest request) =>
            request.Items is not { Count: >= 1 and <= BatchSize } items ? Results.BadRequest()
            : ForSale(http, state, catalog, saleId, (_, sale) => Results.Json(new
            {
                authorizations = items.Select(item => Authorize(sale, item)
                    ?? (object)new { representationId = item.RepresentationId, error = "not-found" }).ToArray(),
            })));

        app.MapGet("/storage/{saleId:int}/{representationId:guid}/{version}", (HttpContext http, int saleId, Guid representationId,
            string version, long expires, string signature) =>
        {
            if (expires < DateTimeOffset.UtcNow.ToUnixTimeSeconds() || !CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(Sign(saleId, representationId, version, expires)), Encoding.ASCII.GetBytes(signature)))
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            var found = catalog.Use(sales => sales.FirstOrDefault(s => s.SaleId == saleId) is { } sale
                && sale.Items.FirstOrDefault(i => i.RepresentationId == representationId && !i.Removed) is { } item
                ? (item, file: Path.Combine(catalog.Root, sale.Folder, item.File)) : default);
            if (found.item is null) return Results.NotFound();
            // The bytes go out only for the version the caller holds (If-Match), under their ETag.
            if (found.item.Version != version || http.Request.Headers.IfMatch != CloudETag(found.item))
                return Results.StatusCode(StatusCodes.Status412PreconditionFailed);
            return Results.File(found.file, found.item.Mime, entityTag: new EntityTagHeaderValue(CloudETag(found.item)));
        });
        return catalog;
    }

    private static IResult ForSale(HttpContext http, CloudState state, SaleCatalog catalog, int saleId, Func<Device, Sale, IResult> answer) =>
        DeviceAuth.Find(state, http.Request) is not { } device ? Results.Unauthorized()
        : catalog.Use(sales => sales.FirstOrDefault(s => s.SaleId == saleId && s.VenueId == device.VenueId) is { } sale
            ? answer(device, sale) : Results.NotFound());

    private static IResult SnapshotRequired() =>
        Results.Json(new { error = "snapshot-required" }, statusCode: StatusCodes.Status409Conflict);

    /// <summary>`&lt;kind&gt;.&lt;generation&gt;.&lt;a&gt;[.&lt;b&gt;]`, of this sale's generation and not past its watermark.</summary>
    private static bool Cursor(string cursor, Sale sale, string kind, int parts, out long first, out long second)
    {
        var split = cursor.Split('.');
        second = 0;
        first = 0;
        return split.Length == parts && split[0] == kind && split[1] == sale.Generation.ToString("N")
            && long.TryParse(split[2], NumberStyles.None, CultureInfo.InvariantCulture, out first) && first <= sale.Sequence
            && (parts == 3 || long.TryParse(split[3], NumberStyles.None, CultureInfo.InvariantCulture, out second)
                && (kind == "m" || first <= second && second <= sale.Sequence));
    }

    private static IResult Page(HttpContext http, Sale sale, Dictionary<string, object?> body, long? checkpoint)
    {
        http.Response.Headers[HttpSyncHeaders.Batch] = BatchSize.ToString(CultureInfo.InvariantCulture);
        if (checkpoint is { } through) http.Response.Headers[HttpSyncHeaders.Checkpoint] = $"c.{sale.Generation:N}.{through}";
        return Results.Json(body);
    }

    private static Dictionary<string, object?> Binding(Device device, Sale sale, long high) => new()
    {
        ["v"] = Profile, ["venueId"] = device.VenueId, ["venueServerId"] = device.ServerId, ["saleId"] = sale.SaleId,
        ["credentialRevision"] = device.CredentialRevision, ["assignmentRevision"] = sale.AssignmentRevision,
        ["generation"] = sale.Generation, ["highWatermark"] = Text(high), ["saleEpoch"] = Text(sale.SaleEpoch),
    };

    private static object Entry(Sale sale, SaleItem item) => new
    {
        representation = new
        {
            representationId = item.RepresentationId, version = item.Version, length = item.Length, mime = item.Mime,
            localETag = $"\"sha256-{item.Version}\"", cloudETag = CloudETag(item),
        },
        resource = new { @class = "venue-scoped", saleId = sale.SaleId, sourceId = item.SourceId, context = "repository", kind = item.Kind, rendition = "original" },
        lotId = item.LotId,
        itemRevision = Text(item.ItemRevision),
        audience = new { kind = "member-acl", memberIds = item.Members, requiredAudiences = item.Audiences },
    };

    private static object? Authorize(Sale sale, AuthorizationRequest request)
    {
        if (sale.Items.FirstOrDefault(i => i.RepresentationId == request.RepresentationId && i.Version == request.Version && !i.Removed)
            is not { } item) return null;
        var expires = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 240;
        return new
        {
            representationId = item.RepresentationId, version = item.Version, length = item.Length, mime = item.Mime,
            cloudETag = CloudETag(item), expiresAt = expires,
            downloadUrl = $"{StorageOrigin}/storage/{sale.SaleId}/{item.RepresentationId}/{item.Version}?expires={expires}"
                + "&signature=" + Sign(sale.SaleId, item.RepresentationId, item.Version, expires),
        };
    }

    private static string Sign(int saleId, Guid representationId, string version, long expires) =>
        PairingRoutes.Base64Url(HMACSHA256.HashData(UrlKey, Encoding.UTF8.GetBytes($"{saleId}/{representationId}/{version}/{expires}")));

    private static string CloudETag(SaleItem item) => "\"" + item.Version + "\"";

    private static string Text(long value) => value.ToString(CultureInfo.InvariantCulture);

    private static string Instant(DateTime value) => value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static class HttpSyncHeaders
    {
        internal const string Batch = "X-Venue-Sync-Batch-Authorize";
        internal const string Checkpoint = "X-Venue-Sync-Checkpoint";
    }

    internal sealed record AssignmentRequest(Guid VenueId, string? State);
    internal sealed record AuthorizationRequest(Guid RepresentationId, string Version);
    internal sealed record BatchRequest(List<AuthorizationRequest>? Items);
}
