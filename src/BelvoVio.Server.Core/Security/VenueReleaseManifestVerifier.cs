/*
 * Checks a small JSON release manifest gate by gate and returns a VerifiedVenueRelease only if
 * every gate passes; each manifest refusal is a CryptographicException. The constructor validates
 * the embedded keys, copies them into an ordinal lookup by key id, and fixes the channel, broker
 * version and package floor. Verify parses the manifest, checks field shapes, selects the pinned
 * key by kid and channel, and checks the ECDSA signature over bytes rebuilt by CanonicalPayload.
 * Only after the signature passes does it compare versions.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelvoVio.Server.Core.Security;

/// <summary>
/// Verifies a signed release manifest against the pinned build key. Every gate is
/// normative: schema allowlist, single P-256 signature over a canonical payload, version/floor/
/// channel/broker enforcement.
/// </summary>
public sealed class VenueReleaseManifestVerifier
{
    private static readonly string[] Fields =
        ["version", "sha256", "minVersion", "channel", "kid", "signature"];
    private readonly IReadOnlyDictionary<string, VenueManifestKey> _keys;
    private readonly string _channel;
    private readonly Version _brokerVersion;
    private readonly Version _minimumPackageVersion;

    public VenueReleaseManifestVerifier(
        IEnumerable<VenueManifestKey> embeddedKeys, string channel, Version brokerVersion,
        Version minimumPackageVersion)
    {
        if (channel is not ("dev" or "prod")) throw new ArgumentException("Invalid built-in release channel.");
        _channel = channel;
        _brokerVersion = brokerVersion ?? throw new ArgumentNullException(nameof(brokerVersion));
        _minimumPackageVersion = minimumPackageVersion ?? throw new ArgumentNullException(nameof(minimumPackageVersion));
        RequireThreePart(_brokerVersion);
        RequireThreePart(_minimumPackageVersion);
        // Ordinal comparison makes key-id lookup case-sensitive; a repeated kid in the input is
        // rejected rather than overwritten.
        var keys = new Dictionary<string, VenueManifestKey>(StringComparer.Ordinal);
        foreach (VenueManifestKey key in embeddedKeys)
        {
            if (!ValidKid(key.Kid) || key.Channel is not ("dev" or "prod") || keys.ContainsKey(key.Kid))
                throw new ArgumentException("Invalid embedded manifest key identity.");
            using ECDsa ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(key.SubjectPublicKeyInfo, out int read);
            if (read != key.SubjectPublicKeyInfo.Length || ecdsa.KeySize != 256 ||
                ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
                throw new ArgumentException("Embedded manifest key must be exactly P-256 SPKI.");
            // Stores a copy of the SPKI bytes, so later changes to the caller's array cannot alter
            // a validated key.
            keys.Add(key.Kid, key with { SubjectPublicKeyInfo = key.SubjectPublicKeyInfo.ToArray() });
        }
        _keys = keys;
    }

    public VerifiedVenueRelease Verify(ReadOnlyMemory<byte> json, Version installedVersion)
    {
        ArgumentNullException.ThrowIfNull(installedVersion);
        RequireThreePart(installedVersion);
        // Empty input and input over 4096 bytes are refused before parsing; MaxDepth 3 bounds the
        // nesting of the parsed document.
        if (json.Length is > 4096 or 0) throw Refuse("Manifest size is invalid.");
        JsonDocument document;
        try { document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 3, AllowTrailingCommas = false }); }
        catch (JsonException) { throw Refuse("Manifest JSON is invalid."); }
        using (document)
        {
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) throw Refuse("Manifest must be an object.");
            JsonProperty[] properties = root.EnumerateObject().ToArray();
            // Requiring exactly six properties whose names form the six-name set rules out both
            // missing and duplicated properties; every value must also be a JSON string.
            if (properties.Length != Fields.Length || !properties.Select(f => f.Name)
                .ToHashSet(StringComparer.Ordinal).SetEquals(Fields) ||
                properties.Any(f => f.Value.ValueKind != JsonValueKind.String))
                throw Refuse("Manifest fields are invalid.");
            string version = root.GetProperty("version").GetString()!;
            string sha256 = root.GetProperty("sha256").GetString()!;
            string minimumText = root.GetProperty("minVersion").GetString()!;
            string channel = root.GetProperty("channel").GetString()!;
            string kid = root.GetProperty("kid").GetString()!;
            string signatureText = root.GetProperty("signature").GetString()!;

            Version packageVersion = ParseVersion(version);
            Version minimum = ParseVersion(minimumText);
            if (!Regex.IsMatch(sha256, @"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant))
                throw Refuse("Manifest hash is invalid.");
            if (!ValidKid(kid)) throw Refuse("Manifest key identity is invalid.");
            // The manifest channel must equal both the built-in channel and the chosen key's own
            // channel, so a dev key cannot sign a prod release.
            if (channel != _channel) throw Refuse("Manifest channel differs from the installed broker.");
            if (!_keys.TryGetValue(kid, out VenueManifestKey? pinned) || pinned.Channel != channel)
                throw Refuse("Manifest signing key is not trusted for this channel.");
            byte[] signature;
            try { signature = Convert.FromBase64String(signatureText); }
            catch (FormatException) { throw Refuse("Manifest signature encoding is invalid."); }
            // Bounds the decoded signature to 64–80 bytes and requires canonical Base64 by
            // re-encoding and comparing.
            if (signature.Length is < 64 or > 80 || Convert.ToBase64String(signature) != signatureText)
                throw Refuse("Manifest signature encoding is not canonical DER-base64.");

            // The signed bytes are rebuilt from the parsed strings in a fixed field order, so key
            // order and whitespace in the received JSON do not affect verification. The signature
            // field is not part of the payload.
            byte[] payload = CanonicalPayload(version, sha256, minimumText, channel, kid);
            using ECDsa verifier = ECDsa.Create();
            verifier.ImportSubjectPublicKeyInfo(pinned.SubjectPublicKeyInfo, out _);
            bool valid;
            try
            {
                valid = verifier.VerifyData(
                    payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (CryptographicException) { valid = false; }
            if (!valid) throw Refuse("Manifest signature is invalid.");
            // Version gates run only after the signature check. With installed 1.2.3, a signed
            // 1.2.3 is refused as not newer. A signed 1.3.0 passes if it meets the package floor
            // and its minVersion does not exceed the broker version.
            if (_brokerVersion < minimum) throw Refuse("Manifest requires a newer broker.");
            if (packageVersion < _minimumPackageVersion) throw Refuse("Release is below the built-in package floor.");
            if (packageVersion <= installedVersion) throw Refuse("Release is not newer than the installed version.");
            return new VerifiedVenueRelease(packageVersion, sha256, minimum, channel, kid);
        }
    }

    /// <summary>
    /// In Verify, all five values have already matched strict ASCII patterns or the fixed channel
    /// names, so the writer emits them without escaping.
    /// </summary>
    public static byte[] CanonicalPayload(
        string version, string sha256, string minVersion, string channel, string kid)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("version", version);
            writer.WriteString("sha256", sha256);
            writer.WriteString("minVersion", minVersion);
            writer.WriteString("channel", channel);
            writer.WriteString("kid", kid);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    private static void RequireThreePart(Version version)
    {
        // A Build below zero means fewer than three parts, and a Revision other than −1 means four
        // parts; each part is capped at 99999.
        if (version.Build < 0 || version.Revision != -1 || version.Major > 99999 || version.Minor > 99999 || version.Build > 99999)
            throw new ArgumentException("A canonical three-part release version is required.");
    }

    private static Version ParseVersion(string text)
    {
        // Each part allows no leading zeros and at most five digits, so int.Parse below cannot
        // overflow and "1.02.3" is refused.
        if (!Regex.IsMatch(text, @"\A(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\z",
            RegexOptions.CultureInvariant))
            throw Refuse("Manifest version is not a canonical three-part release.");
        int[] parts = text.Split('.').Select(x => int.Parse(x,
            System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        return new Version(parts[0], parts[1], parts[2]);
    }

    private static bool ValidKid(string kid) => Regex.IsMatch(
        kid ?? "", @"\A[a-zA-Z0-9][a-zA-Z0-9._-]{0,63}\z", RegexOptions.CultureInvariant);

    private static CryptographicException Refuse(string reason) => new(reason);
}
