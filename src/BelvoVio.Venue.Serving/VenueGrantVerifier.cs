/*
 * Parses and checks compact ES256 venue grant tokens, and verifies their signatures against P-256
 * public keys. Parse decodes the three dot-separated base64url segments, demands exact JSON shapes
 * and canonical encodings for every claim, and returns a ParsedGrant, or null on any failure. It
 * checks no signature and does not compare times with the clock. Verify then checks the grant's
 * Signed bytes and Signature against a key, and KeyFingerprint hashes a key's coordinates.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelvoVio.Venue.Serving;

internal sealed record VerifiedSale(int SaleId, long Epoch, ImmutableArray<string> Audiences, bool Catalogue);

internal sealed record ParsedGrant(string Kid, string Issuer, string Audience, int UserId, Guid Session, int MemberId, long MemberEpoch, Guid VenueId, long Issued, long NotBefore, long Expires, string Jti, ImmutableArray<VerifiedSale> Sales, byte[] Signed, byte[] Signature);

internal static class VenueGrantVerifier
{
    internal const long MaximumNumericDate = 9007199254740L;
    /// <summary>
    /// Allows 1 to 64 URL-safe characters; \z, unlike $, also rejects a trailing newline.
    /// </summary>
    internal static bool IsKid(string? value) => value is not null && Regex.IsMatch(value, "\\A[A-Za-z0-9_-]{1,64}\\z", RegexOptions.CultureInvariant);
    internal static bool Audience(string value) => value is "consultant" or "sales-company" or "vet";
    /// <summary>
    /// The set must hold at most three known audiences in strictly ascending ordinal order, which
    /// rules out duplicates: ["consultant","vet"] passes, ["vet","consultant"] fails.
    /// </summary>
    internal static bool AudienceSet(ImmutableArray<string> values, bool emptyAllowed)
    {
        if (values.IsDefault || values.Length > 3 || (!emptyAllowed && values.Length == 0)) return false;
        for (int index = 0; index < values.Length; index++) if (!Audience(values[index]) || (index > 0 && string.CompareOrdinal(values[index - 1], values[index]) >= 0)) return false;
        return true;
    }
    /// <summary>
    /// Accepts only unpadded base64url and re-encodes the result to compare with the input, so
    /// non-canonical forms such as stray trailing bits are rejected. A 22-character value gets two
    /// '=' added and decodes to 16 bytes.
    /// </summary>
    internal static byte[] Base64(string value, int? length = null)
    {
        if (value.Length == 0 || !Regex.IsMatch(value, "\\A[A-Za-z0-9_-]+\\z", RegexOptions.CultureInvariant)) throw new FormatException();
        var padded = value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4);
        var decoded = Convert.FromBase64String(padded); if ((length.HasValue && decoded.Length != length.Value) || Convert.ToBase64String(decoded).TrimEnd('=').Replace('+', '-').Replace('/', '_') != value) throw new FormatException(); return decoded;
    }
    /// <summary>
    /// The object must have exactly the listed properties: duplicates and extras throw, and the
    /// count check catches missing ones.
    /// </summary>
    private static void Shape(JsonElement element, params string[] fields)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new FormatException(); var names = new HashSet<string>(StringComparer.Ordinal); foreach (var property in element.EnumerateObject()) if (!names.Add(property.Name) || !fields.Contains(property.Name)) throw new FormatException(); if (names.Count != fields.Length) throw new FormatException();
    }
    private static string Text(JsonElement value) { if (value.ValueKind != JsonValueKind.String) throw new FormatException(); return value.GetString()!; }
    /// <summary>
    /// The raw JSON text must be a plain integer without sign, fraction, exponent or leading zero,
    /// so 1.0, 1e3 and 007 all fail before the range check.
    /// </summary>
    private static long Number(JsonElement value, long maximum) { if (value.ValueKind != JsonValueKind.Number || !Regex.IsMatch(value.GetRawText(), "\\A(?:0|[1-9][0-9]*)\\z", RegexOptions.CultureInvariant) || !value.TryGetInt64(out var result) || result < 0 || result > maximum) throw new FormatException(); return result; }
    private static int Positive(JsonElement value) { var result = Number(value, int.MaxValue); if (result <= 0) throw new FormatException(); return (int)result; }
    /// <summary>
    /// Epochs arrive as decimal strings of up to 19 digits; TryParse rejects 19-digit values above
    /// long.MaxValue.
    /// </summary>
    private static long Epoch(JsonElement value) { var text = Text(value); if (!Regex.IsMatch(text, "\\A(?:0|[1-9][0-9]{0,18})\\z", RegexOptions.CultureInvariant) || !long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var result)) throw new FormatException(); return result; }
    /// <summary>
    /// The round-trip comparison allows only the lowercase hyphenated form, and the all-zero GUID
    /// is refused.
    /// </summary>
    private static Guid GuidValue(JsonElement value) { var text = Text(value); if (!Guid.TryParseExact(text, "D", out var result) || result == Guid.Empty || result.ToString("D") != text) throw new FormatException(); return result; }

    internal static ParsedGrant? Parse(string? token)
    {
        try
        {
            // Non-ASCII characters are refused up front, which also makes the later Encoding.ASCII
            // conversion of the signed part exact.
            if (token is null || token.Length > 32761 || token.Any(c => c > 127)) return null;
            var segments = token.Split('.'); if (segments.Length != 3) return null;
            using var header = JsonDocument.Parse(Base64(segments[0]), new JsonDocumentOptions { MaxDepth = 8 }); using var claims = JsonDocument.Parse(Base64(segments[1]), new JsonDocumentOptions { MaxDepth = 8 });
            var root = header.RootElement; Shape(root, "alg", "typ", "kid"); if (Text(root.GetProperty("alg")) != "ES256" || Text(root.GetProperty("typ")) != "belvovio-venue-grant+jwt") return null; var kid = Text(root.GetProperty("kid")); if (!IsKid(kid)) return null;
            var body = claims.RootElement; Shape(body, "v", "iss", "aud", "sub", "sid", "memberId", "memberEpoch", "venueId", "iat", "nbf", "exp", "jti", "sales");
            // sub must be a decimal user id without leading zeros; ten-digit values above
            // int.MaxValue fail TryParse.
            if (Number(body.GetProperty("v"), 2) != 2) return null; var subject = Text(body.GetProperty("sub")); if (!Regex.IsMatch(subject, "\\A[1-9][0-9]{0,9}\\z", RegexOptions.CultureInvariant) || !int.TryParse(subject, NumberStyles.None, CultureInfo.InvariantCulture, out var userId) || userId <= 0) return null;
            // nbf must equal iat, and the lifetime must be 1 to 43200 seconds: with iat 1000, exp
            // 44200 passes and 44201 fails.
            var issued = Number(body.GetProperty("iat"), MaximumNumericDate); var notBefore = Number(body.GetProperty("nbf"), MaximumNumericDate); var expires = Number(body.GetProperty("exp"), MaximumNumericDate); if (notBefore != issued || expires <= issued || expires - issued > 43200) return null;
            // Called only for its check that jti decodes to exactly 16 bytes; the original string
            // is kept.
            var jti = Text(body.GetProperty("jti")); Base64(jti, 16);
            var salesElement = body.GetProperty("sales"); if (salesElement.ValueKind != JsonValueKind.Array || salesElement.GetArrayLength() is < 1 or > 32) return null;
            var sales = ImmutableArray.CreateBuilder<VerifiedSale>(); int previousSale = 0;
            foreach (var item in salesElement.EnumerateArray())
            {
                // Sale ids must strictly increase, so each sale appears once.
                Shape(item, "saleId", "saleEpoch", "audiences", "catalogue"); var saleId = Positive(item.GetProperty("saleId")); if (saleId <= previousSale) return null; previousSale = saleId;
                var audiencesElement = item.GetProperty("audiences"); if (audiencesElement.ValueKind != JsonValueKind.Array) return null; var audiences = audiencesElement.EnumerateArray().Select(Text).ToImmutableArray(); if (!AudienceSet(audiences, true)) return null;
                // A sale with no audiences is accepted only if it is a catalogue sale.
                var catalogue = item.GetProperty("catalogue"); if (catalogue.ValueKind is not (JsonValueKind.True or JsonValueKind.False)) return null; if (audiences.Length == 0 && !catalogue.GetBoolean()) return null;
                sales.Add(new VerifiedSale(saleId, Epoch(item.GetProperty("saleEpoch")), audiences, catalogue.GetBoolean()));
            }
            // Signed is the exact ASCII header.payload text, and the signature must decode to 64
            // bytes, the fixed-width r||s form Verify expects.
            return new ParsedGrant(kid, Text(body.GetProperty("iss")), Text(body.GetProperty("aud")), userId, GuidValue(body.GetProperty("sid")), Positive(body.GetProperty("memberId")), Epoch(body.GetProperty("memberEpoch")), GuidValue(body.GetProperty("venueId")), issued, notBefore, expires, jti, sales.ToImmutable(), Encoding.ASCII.GetBytes($"{segments[0]}.{segments[1]}"), Base64(segments[2], 64));
        }
        catch { return null; }
    }
    /// <summary>
    /// Returns the lowercase hex SHA-256 of the 64 bytes X followed by Y; the kid is checked but
    /// not hashed. Any failure, including building the ECDsa key from the coordinates, gives null.
    /// </summary>
    internal static string? KeyFingerprint(ServingPublicKey key)
    {
        try { if (!IsKid(key.Kid)) return null; byte[] x = Base64(key.X, 32), y = Base64(key.Y, 32); using var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } }); byte[] sec1 = [.. x, .. y]; return Convert.ToHexStringLower(SHA256.HashData(sec1)); } catch { return null; }
    }

    /// <summary>
    /// Builds the key again on every call and checks the signature over Signed with SHA-256. The
    /// key's Kid is not compared with grant.Kid here, and any exception gives false.
    /// </summary>
    internal static bool Verify(ParsedGrant grant, ServingPublicKey key)
    {
        try
        {
            using var ecdsa = ECDsa.Create(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = Base64(key.X, 32), Y = Base64(key.Y, 32) } });
            return ecdsa.VerifyData(grant.Signed, grant.Signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch { return false; }
    }
}
