// Part of the cloud stand-in (see Program.cs): the telemetry and discovery routes.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelvoVio.Cloud;

/// <summary>
/// The device API's telemetry and discovery: a venue's heartbeat, its per-lot sync progress and its
/// LAN registration, each checked as strictly as the server's client builds it and kept per server
/// for the operator to read back.
/// </summary>
internal static partial class TelemetryRoutes
{
    internal static readonly string[] AllFeatures = ["stills", "browser", "sync-v3", "sync-v4"];
    private static readonly string[] SelfTestResults = ["pass", "warn", "fail", "unknown", "na"];
    private static readonly string[] Categories = ["private", "public", "domain", "unknown"];
    private static readonly TimeSpan RegistrationLifetime = TimeSpan.FromMinutes(5);
    private const long MaximumBytes = 1L << 60;
    private const int HistoryLength = 64;

    [GeneratedRegex(@"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}(?:-(?:dev|beta|rc)\.[0-9]{1,8})?\z")]
    private static partial Regex Semver();

    [GeneratedRegex(@"\A[0-9]{1,5}\.[0-9]{1,5}\.[0-9]{1,5}\z")]
    private static partial Regex EngineVersion();

    [GeneratedRegex(@"\A[a-z][A-Za-z0-9]{0,31}\z")]
    private static partial Regex Token();

    /// <param name="assigned">The horses of a sale when it is assigned to the device's venue under the
    /// given assignment revision, else null (409); without it lot reports are not checked against
    /// assignments.</param>
    internal static void Map(WebApplication app, CloudState state, string stateDirectory,
        Func<Device, int, Guid, IReadOnlySet<int>?>? assigned = null)
    {
        var store = new StateFile<TelemetryData>(stateDirectory, "telemetry.json");

        app.MapPost("/api/venue-telemetry/heartbeat", async (HttpRequest http) =>
        {
            if (DeviceAuth.Find(state, http) is not { } device) return Results.Unauthorized();
            using var body = await ReadJson(http, 4096);
            return Checked(body, "venue_heartbeat_invalid", root =>
            {
                var sequence = Heartbeat(root, store.Read(data => data.Features.ToArray()));
                var now = DateTime.UtcNow;
                return store.Change(data =>
                {
                    // At least once: a number at or below the last one kept was received before.
                    var kept = data.For(device).Heartbeats;
                    var duplicate = kept.Count > 0 && sequence <= kept[^1].Sequence;
                    var earlier = kept.FirstOrDefault(h => h.Sequence == sequence);
                    if (!duplicate)
                    {
                        kept.Add(new HeartbeatRecord(sequence, now, root.Clone()));
                        if (kept.Count > HistoryLength) kept.RemoveAt(0);
                    }
                    return Results.Json(new { sequence, receivedUtc = earlier?.ReceivedUtc ?? now, duplicate });
                });
            });
        });

        app.MapPost("/api/venue-telemetry/lots", async (HttpRequest http) =>
        {
            if (DeviceAuth.Find(state, http) is not { } device) return Results.Unauthorized();
            using var body = await ReadJson(http, 49152);
            return Checked(body, "venue_lots_invalid", root =>
            {
                var (saleId, revision, lots) = Lots(root);
                if (assigned is not null)
                {
                    if (assigned(device, saleId, revision) is not { } horses)
                        return Results.Json(new { error = "venue_assignment_conflict" }, statusCode: StatusCodes.Status409Conflict);
                    if (lots.Any(l => !horses.Contains(l.Horse)))
                        return Results.Json(new { error = "venue_telemetry_refused" }, statusCode: StatusCodes.Status404NotFound);
                }
                var now = DateTime.UtcNow;
                return store.Change(data =>
                {
                    // A new assignment of the sale starts its lots afresh.
                    var sales = data.For(device).Sales;
                    if (!sales.TryGetValue(saleId, out var sale) || sale.AssignmentRevision != revision)
                        sales[saleId] = sale = new SaleLots { AssignmentRevision = revision };
                    return Results.Json(lots.Select(l =>
                    {
                        var duplicate = sale.Horses.TryGetValue(l.Horse, out var earlier) && l.Lot.Sequence <= earlier.Sequence;
                        if (!duplicate) sale.Horses[l.Horse] = l.Lot with { ReceivedUtc = now };
                        var received = duplicate && earlier!.Sequence == l.Lot.Sequence ? earlier.ReceivedUtc : now;
                        return new { sequence = l.Lot.Sequence, receivedUtc = received, duplicate };
                    }).ToArray());
                });
            });
        });

        app.MapPut("/api/venue-discovery/registration", async (HttpRequest http) =>
        {
            if (DeviceAuth.Find(state, http) is not { } device) return Results.Unauthorized();
            using var body = await ReadJson(http, 4096);
            return Checked(body, "venue_registration_invalid", root =>
            {
                var registration = Registration(root, store.Read(data => data.Features.ToArray()), DateTime.UtcNow);
                store.Change(data => data.For(device).Registration = registration);
                return Results.Json(new { expiresUtc = registration.ExpiresUtc });
            });
        });

        app.MapGet("/operator/telemetry", (Guid? serverId) =>
        {
            var devices = state.Read(data => data.Devices.Where(d => serverId is null || d.ServerId == serverId).ToArray());
            if (serverId is not null && devices.Length == 0) return Results.NotFound();
            return Results.Bytes(store.Read(data => JsonSerializer.SerializeToUtf8Bytes(devices.Select(d => new
            {
                d.ServerId, d.VenueId, d.ServerName,
                Telemetry = data.Devices.GetValueOrDefault(d.ServerId) ?? new DeviceTelemetry(),
            }), JsonSerializerOptions.Web)), "application/json");
        });

        app.MapPut("/operator/telemetry/features", (FeaturesRequest request) =>
        {
            if (request.Features is null || request.Features.Any(f => !AllFeatures.Contains(f))) return Results.BadRequest();
            return Results.Json(new { features = store.Change(data => data.Features = [.. request.Features.Distinct()]) });
        });
    }

    private static async Task<JsonDocument?> ReadJson(HttpRequest http, int limit)
    {
        if (http.ContentType?.StartsWith("application/json", StringComparison.Ordinal) != true || http.ContentLength > limit) return null;
        using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        int read;
        while ((read = await http.Body.ReadAsync(chunk)) > 0)
        {
            if (buffer.Length + read > limit) return null;
            buffer.Write(chunk, 0, read);
        }
        try { return JsonDocument.Parse(buffer.ToArray(), new JsonDocumentOptions { MaxDepth = 4, AllowDuplicateProperties = false }); }
        catch (JsonException) { return null; }
    }

    /// <summary>A body that fails a check answers 400 with the check's error, else the route's.</summary>
    private static IResult Checked(JsonDocument? body, string error, Func<JsonElement, IResult> answer)
    {
        try { return answer(body?.RootElement ?? throw new Refusal()); }
        catch (Refusal refusal) { return Results.Json(new { error = refusal.Error ?? error }, statusCode: StatusCodes.Status400BadRequest); }
    }

    private static long Heartbeat(JsonElement root, string[] known)
    {
        Names(root, ["sequence", "version", "health", "capacityBytes", "usedBytes", "freeBytes", "errorCode", "errorCount", "features", "upgradeRequired"],
            "selfTest", "networkCategory", "engineVersion");
        var sequence = Number(root.GetProperty("sequence"), 1, long.MaxValue);
        Number(root.GetProperty("health"), 1, 4);
        Flag(root.GetProperty("upgradeRequired"));
        // Used plus free may fall short of the capacity, never exceed it; an error code goes with a
        // count, no error with none.
        if (!Semver().IsMatch(Text(root.GetProperty("version")))
            || Number(root.GetProperty("usedBytes"), 0, MaximumBytes) + Number(root.GetProperty("freeBytes"), 0, MaximumBytes)
                > Number(root.GetProperty("capacityBytes"), 0, MaximumBytes)
            || (Number(root.GetProperty("errorCode"), 0, 5) == 0) != (Number(root.GetProperty("errorCount"), 0, 1_000_000) == 0))
            throw new Refusal();
        if (root.TryGetProperty("selfTest", out var rows))
        {
            if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() is < 1 or > 16) throw new Refusal();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var row in rows.EnumerateArray())
            {
                Names(row, ["id", "result"], "detailCode", "value");
                var id = Text(row.GetProperty("id"));
                if (!Token().IsMatch(id) || !ids.Add(id) || !SelfTestResults.Contains(Text(row.GetProperty("result")))
                    || row.TryGetProperty("detailCode", out var code) && !Token().IsMatch(Text(code)))
                    throw new Refusal();
                if (row.TryGetProperty("value", out var value)) Number(value, 0, 1_000_000_000_000_000L);
            }
        }
        if (root.TryGetProperty("networkCategory", out var category) && !Categories.Contains(Text(category))
            || root.TryGetProperty("engineVersion", out var engine) && !EngineVersion().IsMatch(Text(engine)))
            throw new Refusal();
        Features(root.GetProperty("features"), known);
        return sequence;
    }

    private static (int SaleId, Guid Revision, (int Horse, LotRecord Lot)[] Lots) Lots(JsonElement root)
    {
        Names(root, ["saleId", "assignmentRevision", "lots"]);
        var saleId = (int)Number(root.GetProperty("saleId"), 1, int.MaxValue);
        var text = Text(root.GetProperty("assignmentRevision"));
        var lots = root.GetProperty("lots");
        if (!Guid.TryParseExact(text, "D", out var revision) || revision == Guid.Empty || revision.ToString("D") != text
            || lots.ValueKind != JsonValueKind.Array || lots.GetArrayLength() is < 1 or > 200)
            throw new Refusal();
        // The lots of one report share its sequence, and all or none carry the other bucket.
        string[] names = lots[0].ValueKind == JsonValueKind.Object && lots[0].TryGetProperty("other", out _)
            ? ["horseId", "sequence", "xray", "scope", "other"] : ["horseId", "sequence", "xray", "scope"];
        var read = lots.EnumerateArray().Select(lot =>
        {
            Names(lot, names);
            return ((int)Number(lot.GetProperty("horseId"), 1, int.MaxValue), new LotRecord(Number(lot.GetProperty("sequence"), 1, long.MaxValue),
                default, Progress(lot.GetProperty("xray")), Progress(lot.GetProperty("scope")),
                names.Length == 5 ? Progress(lot.GetProperty("other")) : null));
        }).ToArray();
        if (read.DistinctBy(l => l.Item1).Count() != read.Length || read.Any(l => l.Item2.Sequence != read[0].Item2.Sequence))
            throw new Refusal();
        return (saleId, revision, read);
    }

    private static LotProgress Progress(JsonElement value)
    {
        Names(value, ["total", "held", "pending", "failing"]);
        int Count(string name) => (int)Number(value.GetProperty(name), 0, int.MaxValue);
        // Every counted item is held, pending or failing.
        return (long)Count("held") + Count("pending") + Count("failing") == Count("total")
            ? new LotProgress(Count("total"), Count("held"), Count("pending"), Count("failing"))
            : throw new Refusal();
    }

    /// <summary>
    /// Address and port alone, or with the features and the upgrade flag. The server sends the names
    /// PascalCase; they are matched ignoring case, as the cloud's model binding does.
    /// </summary>
    private static Registration Registration(JsonElement root, string[] known, DateTime now)
    {
        if (root.ValueKind != JsonValueKind.Object) throw new Refusal();
        var fields = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in root.EnumerateObject())
            if (!fields.TryAdd(property.Name, property.Value)) throw new Refusal();
        var signals = fields.Count == 4 && fields.ContainsKey("features") && fields.ContainsKey("upgradeRequired");
        if (!fields.ContainsKey("lanAddress") || !fields.ContainsKey("lanPort") || fields.Count != 2 && !signals)
            throw new Refusal();
        var text = Text(fields["lanAddress"]);
        // A LAN address: IPv4 in a private range, written canonically.
        if (!IPAddress.TryParse(text, out var address) || address.AddressFamily != AddressFamily.InterNetwork
            || address.ToString() != text || address.GetAddressBytes() is not ([10, ..] or [172, >= 16 and < 32, ..] or [192, 168, ..]))
            throw new Refusal();
        var port = (int)Number(fields["lanPort"], 1024, 65535);
        var upgrade = signals ? Flag(fields["upgradeRequired"]) : (bool?)null;
        return new Registration(text, port, signals ? Features(fields["features"], known) : null, upgrade, now, now + RegistrationLifetime);
    }

    /// <summary>Exactly the required names and some of the optional ones, none null.</summary>
    private static void Names(JsonElement value, string[] required, params string[] optional)
    {
        if (value.ValueKind != JsonValueKind.Object || required.Any(name => !value.TryGetProperty(name, out _))
            || value.EnumerateObject().Any(p => !required.Contains(p.Name) && !optional.Contains(p.Name) || p.Value.ValueKind == JsonValueKind.Null))
            throw new Refusal();
    }

    private static long Number(JsonElement value, long min, long max) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) && number >= min && number <= max
            ? number : throw new Refusal();

    private static string Text(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? value.GetString()! : throw new Refusal();

    private static bool Flag(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw new Refusal(),
    };

    /// <summary>Distinct flags; one this cloud does not know answers venue_features_invalid.</summary>
    private static string[] Features(JsonElement value, string[] known)
    {
        if (value.ValueKind != JsonValueKind.Array) throw new Refusal();
        var features = value.EnumerateArray().Select(Text).ToArray();
        if (features.Distinct(StringComparer.Ordinal).Count() != features.Length) throw new Refusal();
        return features.All(known.Contains) ? features : throw new Refusal("venue_features_invalid");
    }

    private sealed class Refusal(string? error = null) : Exception
    {
        internal string? Error { get; } = error;
    }

    internal sealed record FeaturesRequest(string[]? Features);
}
