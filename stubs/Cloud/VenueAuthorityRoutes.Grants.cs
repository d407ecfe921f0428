// Part of the cloud stand-in (see Program.cs): the grant keys and the grants it issues.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelvoVio.Cloud;

/// <summary>
/// Venue grants: what the cloud gives a user's app to fetch a sale's items from the venue server, an
/// ES256 JWT signed with the stand-in's own P-256 key (grant-key.pem in its state folder), whose
/// public half the venue server fetches from the jwks route.
/// </summary>
internal static partial class VenueAuthorityRoutes
{
    private static void MapGrants(WebApplication app, CloudState state, StateFile<AuthorityData> authority, GrantKey keys)
    {
        app.MapGet("/api/venue-grants/jwks", (HttpRequest http) => DeviceAuth.Find(state, http) is null
            ? Results.Unauthorized()
            : Results.Json(new { keys = new[] { keys.Jwk() } }));

        app.MapPost("/operator/grants", (GrantRequest request) =>
        {
            var audiences = (request.Audiences ?? []).Distinct().Order(StringComparer.Ordinal).ToArray();
            var catalogue = request.Catalogue ?? false;
            var lifetime = request.ValidSeconds ?? 3600;
            if (request.VenueId == Guid.Empty || request.SaleId <= 0 || request.MemberId <= 0 || request.UserId is <= 0
                || audiences.Any(a => a is not ("consultant" or "sales-company" or "vet")) || audiences.Length == 0 && !catalogue
                || lifetime is < 1 or > (int)RetainSeconds)
                return Results.BadRequest();
            // The grant carries the member's and the sale's current epochs; a later bump makes it stale.
            var (memberEpoch, saleEpoch) = authority.Change(data =>
                (MemberEpoch(data, request.MemberId), Sale(data, request.VenueId, request.SaleId).Epoch));
            var deployment = Deployment(state);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var sid = Guid.NewGuid();
            var (grant, kid) = keys.Sign(new
            {
                v = 2,
                iss = "urn:belvovio:venue-grant:" + deployment,
                aud = "urn:belvovio:venue-server:" + deployment,
                sub = (request.UserId ?? request.MemberId).ToString(CultureInfo.InvariantCulture),
                sid,
                memberId = request.MemberId,
                memberEpoch = memberEpoch.ToString(CultureInfo.InvariantCulture),
                venueId = request.VenueId,
                iat = now,
                nbf = now,
                exp = now + lifetime,
                jti = PairingRoutes.Base64Url(RandomNumberGenerator.GetBytes(16)),
                sales = new[] { new { saleId = request.SaleId, saleEpoch = saleEpoch.ToString(CultureInfo.InvariantCulture), audiences, catalogue } },
            });
            return Results.Json(new { grant, sid, kid, expiresUtc = DateTimeOffset.FromUnixTimeSeconds(now + lifetime) });
        });
    }

    internal sealed record GrantRequest(Guid VenueId, int SaleId, int MemberId, int? UserId, string[]? Audiences, bool? Catalogue, int? ValidSeconds);
}

/// <summary>The stand-in's grant signing key, replaced when its key id is revoked.</summary>
internal sealed class GrantKey
{
    // The JWT's JSON is written as is ('+' in the type unescaped).
    private static readonly JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly string path;
    private ECDsa key;

    private GrantKey(string path, ECDsa key)
    {
        this.path = path;
        this.key = key;
    }

    internal string Kid { get { lock (this) return KidOf(key); } }

    internal static GrantKey Open(string stateDirectory)
    {
        var path = Path.Combine(stateDirectory, "grant-key.pem");
        if (!File.Exists(path)) return new GrantKey(path, Create(path));
        var key = ECDsa.Create();
        key.ImportFromPem(File.ReadAllText(path));
        return new GrantKey(path, key);
    }

    internal void Rotate()
    {
        lock (this) key = Create(path);
    }

    internal object Jwk()
    {
        lock (this)
        {
            var point = key.ExportParameters(false).Q;
            return new { kid = KidOf(key), kty = "EC", crv = "P-256", alg = "ES256", use = "sig",
                x = PairingRoutes.Base64Url(point.X!), y = PairingRoutes.Base64Url(point.Y!) };
        }
    }

    /// <summary>The compact JWT of these claims, and the key id it names.</summary>
    internal (string Token, string Kid) Sign(object claims)
    {
        lock (this)
        {
            var kid = KidOf(key);
            var signed = PairingRoutes.Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "ES256", typ = "belvovio-venue-grant+jwt", kid }, Json))
                + "." + PairingRoutes.Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims, Json));
            var signature = key.SignData(System.Text.Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            return (signed + "." + PairingRoutes.Base64Url(signature), kid);
        }
    }

    private static ECDsa Create(string path)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        File.WriteAllText(path + ".tmp", key.ExportPkcs8PrivateKeyPem());
        File.Move(path + ".tmp", path, overwrite: true);
        return key;
    }

    /// <summary>The first 16 base64url characters of the SHA-256 of the public point.</summary>
    private static string KidOf(ECDsa key)
    {
        var point = key.ExportParameters(false).Q;
        return PairingRoutes.Base64Url(SHA256.HashData([.. point.X!, .. point.Y!]))[..16];
    }
}
