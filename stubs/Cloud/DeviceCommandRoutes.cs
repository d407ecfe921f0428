// Part of the cloud stand-in (see Program.cs): the updater's signed device commands, gateway tokens, and the
// update feed's clock.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelvoVio.Cloud;

/// <summary>
/// Device commands for the updater: the operator has one signed for an installation with the
/// stand-in's device-command key (device-command-key.pem, kid <see cref="Kid"/>), under that
/// installation's next sequence, issued now and valid for at most 15 minutes; it is kept in
/// device-commands.json and answered, while unexpired, to the role of that installation, which reads
/// them with its credential: a venue's device credential (its installation is the one that paired)
/// or a gateway token issued here for the installation. <c>HEAD</c> on the update feed answers the
/// cloud's time in its Date.
/// </summary>
internal static class DeviceCommandRoutes
{
    internal const string Kid = "tv-prod-device-command-2026-10";
    internal const string FeedPath = "/updates/feed.json";
    private const int MaximumValidSeconds = 900;

    /// <summary>Maps the routes; answers the lookup of the gateway a <c>Gateway &lt;token&gt;</c> request is authenticated as.</summary>
    internal static Func<HttpRequest, GatewayRecord?> Map(WebApplication app, CloudState state, string stateDirectory)
    {
        var store = new StateFile<DeviceCommandData>(stateDirectory, "device-commands.json");
        GatewayRecord? Gateway(HttpRequest http) => http.Headers.Authorization.ToString() is var header && header.StartsWith("Gateway ", StringComparison.Ordinal)
            ? store.Read(data => data.Gateways.FirstOrDefault(g => CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(g.Token), Encoding.ASCII.GetBytes(header["Gateway ".Length..])))) : null;
        var key = SigningKeys.Open(stateDirectory, SigningKeys.DeviceCommandFile);

        app.MapMethods(FeedPath, ["HEAD"], () => Results.Ok());

        // {installationId, operation, …the operation's own fields[, validSeconds 1..900][, deliverTo]}: deliverTo hands the
        // command to another installation's role, as a command taken from one installation and replayed to another would be.
        app.MapPost("/operator/device-commands", async (HttpRequest http) =>
        {
            JsonObject? body;
            try { body = await JsonNode.ParseAsync(http.Body) as JsonObject; }
            catch (JsonException) { body = null; }
            if (body is null || Id(body, "installationId") is not { } installation
                || body["operation"] is not JsonValue operationValue || !operationValue.TryGetValue(out string? operation)
                || (body.ContainsKey("deliverTo") && Id(body, "deliverTo") is null)
                || (body["validSeconds"] is { } seconds && (seconds is not JsonValue v || !v.TryGetValue(out int s) || s is < 1 or > MaximumValidSeconds)))
                return Results.BadRequest(new { error = "device_command_invalid" });
            var validSeconds = body["validSeconds"]?.GetValue<int>() ?? MaximumValidSeconds;
            var deliverTo = Id(body, "deliverTo") ?? installation;
            var issued = DateTime.UtcNow;
            issued = issued.AddTicks(-(issued.Ticks % TimeSpan.TicksPerSecond));
            return store.Change(data =>
            {
                var sequence = data.Commands.Where(c => c.InstallationId == installation).Select(c => c.Sequence).DefaultIfEmpty(0).Max() + 1;
                var commandId = Guid.NewGuid();
                var payload = new JsonObject
                {
                    ["commandId"] = commandId.ToString("D"), ["installationId"] = installation.ToString("D"), ["commandSequence"] = sequence,
                    ["issuedUtc"] = Utc(issued), ["notAfterUtc"] = Utc(issued.AddSeconds(validSeconds)), ["operation"] = operation,
                };
                foreach (var (name, value) in body.Where(p => p.Key is not ("installationId" or "operation" or "validSeconds" or "deliverTo")))
                    payload[name] = value?.DeepClone();
                var bytes = Encoding.UTF8.GetBytes(payload.ToJsonString());
                var signature = key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
                var signed = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    kid = Kid, purpose = "device-command", payload = Convert.ToBase64String(bytes), signature = Convert.ToBase64String(signature),
                });
                data.Commands.Add(new DeviceCommandRecord(installation, deliverTo, sequence, commandId, operation!, issued.AddSeconds(validSeconds),
                    Convert.ToBase64String(signed)));
                return Results.Json(new { commandId, commandSequence = sequence, issuedUtc = Utc(issued), notAfterUtc = Utc(issued.AddSeconds(validSeconds)) });
            });
        });

        // {installationId}: a gateway token for that installation, as the cloud gives a clinic's gateway; the App links it.
        app.MapPost("/operator/gateways", async (HttpRequest http) =>
        {
            JsonObject? body;
            try { body = await JsonNode.ParseAsync(http.Body) as JsonObject; }
            catch (JsonException) { body = null; }
            if (body is null || Id(body, "installationId") is not { } installation)
                return Results.BadRequest(new { error = "gateway_invalid" });
            var token = "tvg_" + PairingRoutes.Base64Url(RandomNumberGenerator.GetBytes(32));
            return store.Change(data =>
            {
                var gatewayId = data.Gateways.Count + 1;
                data.Gateways.Add(new GatewayRecord(gatewayId, installation, token));
                return Results.Json(new { gatewayId, gatewayToken = token });
            });
        });

        app.MapGet("/api/device-commands", (HttpRequest http) =>
        {
            Guid? installation = Gateway(http)?.InstallationId ?? DeviceAuth.Find(state, http)?.InstallationId;
            if (installation is not { } id || id == Guid.Empty) return Results.Unauthorized();
            var now = DateTime.UtcNow;
            return Results.Json(new
            {
                commands = store.Read(data => data.Commands.Where(c => c.DeliverTo == id && c.NotAfterUtc > now).Select(c => c.Signed).ToArray()),
            });
        });
        return Gateway;
    }

    private static Guid? Id(JsonObject body, string name) =>
        body[name] is JsonValue value && value.TryGetValue(out string? text) && Guid.TryParse(text, out var id) && id != Guid.Empty ? id : null;

    private static string Utc(DateTime time) => time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
}

internal sealed class DeviceCommandData
{
    public List<DeviceCommandRecord> Commands { get; set; } = [];
    public List<GatewayRecord> Gateways { get; set; } = [];
}

/// <summary>One signed command (the signed bytes in base64), for an installation, handed to DeliverTo's role; kept in issue order.</summary>
internal sealed record DeviceCommandRecord(Guid InstallationId, Guid DeliverTo, long Sequence, Guid CommandId, string Operation,
    DateTime NotAfterUtc, string Signed);

internal sealed record GatewayRecord(int GatewayId, Guid InstallationId, string Token);
