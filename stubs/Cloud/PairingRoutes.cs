// Part of the cloud stand-in (see Program.cs): the venue pairing routes.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelvoVio.Cloud;

/// <summary>
/// Venue pairing: an operator creates an invitation for a venue and hands its 20-character code to
/// the venue; the venue server checks the code (a reservation held for its reservation key), then
/// confirms it once and receives its server id and device credential.
/// </summary>
internal static partial class PairingRoutes
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private static readonly TimeSpan Reservation = TimeSpan.FromMinutes(10);
    private static readonly ConcurrentDictionary<Guid, Queue<DateTime>> Misses = new();

    [GeneratedRegex(@"\A[0-9A-HJKMNP-TV-Z]{20}\z")]
    private static partial Regex CodeShape();

    [GeneratedRegex(@"\A[A-Za-z0-9_-]{43}\z")]
    private static partial Regex KeyShape();

    internal static void Map(WebApplication app, CloudState state)
    {
        app.MapPost("/operator/invitations", (InvitationRequest request) =>
        {
            if (request.VenueId == Guid.Empty || string.IsNullOrWhiteSpace(request.VenueName) || string.IsNullOrWhiteSpace(request.CompanyName))
                return Results.BadRequest();
            var invitation = state.Change(data =>
            {
                var created = new Invitation
                {
                    PairingId = Guid.NewGuid(),
                    Code = new string(RandomNumberGenerator.GetItems<char>(Alphabet, 20)),
                    VenueId = request.VenueId,
                    VenueName = request.VenueName,
                    CompanyName = request.CompanyName,
                    ServerName = request.ServerName,
                    ExpiresUtc = DateTime.UtcNow.AddMinutes(request.ValidMinutes is > 0 ? request.ValidMinutes.Value : 7 * 24 * 60),
                };
                data.Invitations.Add(created);
                return created;
            });
            return Results.Json(new { code = invitation.Code, pairingId = invitation.PairingId, expiresUtc = invitation.ExpiresUtc });
        });

        app.MapPost("/api/venue-pairing/check", async (HttpRequest http) =>
        {
            using var body = await ReadJson(http);
            var root = body?.RootElement;
            if (root is null || !TryString(root.Value, "code", out var code) || !CodeShape().IsMatch(code)
                || !TryString(root.Value, "reservationKey", out var key) || !KeyShape().IsMatch(key)
                || !TryString(root.Value, "installationId", out var installationText)
                || !Guid.TryParse(installationText, out var installation) || installation == Guid.Empty)
                return Results.BadRequest();
            if (Throttled(installation)) return Results.StatusCode(StatusCodes.Status429TooManyRequests);

            var now = DateTime.UtcNow;
            return state.Change<IResult>(data =>
            {
                var invitation = data.Invitations.FirstOrDefault(i => i.Code == code);
                if (invitation is null || invitation.ServerId is not null || invitation.ExpiresUtc <= now)
                {
                    Miss(installation);
                    return Results.NotFound();
                }
                // Another installation's live reservation holds the code.
                if (invitation.ReservationKey is not null && invitation.ReservationExpiresUtc > now
                    && invitation.ReservationInstallation != installation)
                    return Results.BadRequest();
                invitation.ReservationKey = key;
                invitation.ReservationInstallation = installation;
                invitation.ReservationExpiresUtc = Min(now + Reservation, invitation.ExpiresUtc);
                return Results.Json(new
                {
                    pairingId = invitation.PairingId,
                    issuer = data.Issuer,
                    venueId = invitation.VenueId,
                    venueName = invitation.VenueName,
                    companyName = invitation.CompanyName,
                    serverName = invitation.ServerName,
                    invitationExpiresUtc = invitation.ExpiresUtc,
                    reservationExpiresUtc = invitation.ReservationExpiresUtc,
                });
            });
        });

        app.MapPost("/api/venue-pairing/confirm", async (HttpRequest http) =>
        {
            using var body = await ReadJson(http);
            var root = body?.RootElement;
            if (root is null || !TryString(root.Value, "pairingId", out var pairingText) || !Guid.TryParse(pairingText, out var pairingId)
                || !TryString(root.Value, "code", out var code) || !TryString(root.Value, "reservationKey", out var key))
                return Results.BadRequest();
            TryString(root.Value, "serverName", out var requestedName);

            var now = DateTime.UtcNow;
            return state.Change<IResult>(data =>
            {
                var invitation = data.Invitations.FirstOrDefault(i => i.PairingId == pairingId);
                if (invitation is null || invitation.ServerId is not null || invitation.ExpiresUtc <= now)
                    return Results.NotFound();
                if (invitation.Code != code || invitation.ReservationKey != key || invitation.ReservationExpiresUtc <= now)
                    return Results.BadRequest();
                var serverName = invitation.ServerName ?? (requestedName.Length > 0 ? requestedName : null);
                if (serverName is null) return Results.BadRequest();

                var serverId = Guid.NewGuid();
                var revision = Guid.NewGuid();
                var credential = $"tvv_{serverId:N}." + Base64Url(RandomNumberGenerator.GetBytes(32));
                invitation.ServerId = serverId;
                data.Devices.Add(new Device
                {
                    ServerId = serverId, VenueId = invitation.VenueId, PairingId = pairingId,
                    ServerName = serverName, Credential = credential, CredentialRevision = revision,
                    InstallationId = invitation.ReservationInstallation,
                });
                return Results.Json(new
                {
                    pairingId,
                    issuer = data.Issuer,
                    venueId = invitation.VenueId,
                    venueServerId = serverId,
                    credentialRevision = revision,
                    enrollmentEpoch = revision,
                    credential,
                }, statusCode: StatusCodes.Status201Created);
            });
        });
    }

    internal static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static async Task<JsonDocument?> ReadJson(HttpRequest http)
    {
        if (http.ContentType?.StartsWith("application/json", StringComparison.Ordinal) != true) return null;
        try { return await JsonDocument.ParseAsync(http.Body); }
        catch (JsonException) { return null; }
    }

    private static bool TryString(JsonElement root, string name, out string value)
    {
        value = root.ValueKind == JsonValueKind.Object && root.TryGetProperty(name, out var property)
            && property.ValueKind == JsonValueKind.String ? property.GetString()! : "";
        return value.Length > 0;
    }

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

    /// <summary>More than five unknown codes from one installation within a minute are throttled.</summary>
    private static bool Throttled(Guid installation)
    {
        var misses = Misses.GetOrAdd(installation, _ => new Queue<DateTime>());
        lock (misses)
        {
            while (misses.Count > 0 && misses.Peek() < DateTime.UtcNow.AddMinutes(-1)) misses.Dequeue();
            return misses.Count >= 5;
        }
    }

    private static void Miss(Guid installation)
    {
        var misses = Misses.GetOrAdd(installation, _ => new Queue<DateTime>());
        lock (misses) misses.Enqueue(DateTime.UtcNow);
    }

    internal sealed record InvitationRequest(Guid VenueId, string VenueName, string CompanyName, string? ServerName, int? ValidMinutes);
}
