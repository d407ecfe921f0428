/*
 * Checks a build-time key pin in a fixed order: key id shape, both-or-neither fields, hash shape,
 * canonical Base64, SHA-256 match, whole-buffer SPKI import, then the P-256 curve. Each failure
 * throws with a short rule name in its message.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace BelvoVio.Server.Core.Security;

/// <summary>
/// Validates and returns a compiled release key pin, or refuses it.
/// An all-empty pin yields null. A complete pin must match the exact SPKI encoding,
/// digest, and P-256 curve.
/// </summary>
public static class PinnedPublicKey
{
    private const string P256Oid = "1.2.840.10045.3.1.7";

    public static byte[] Resolve(string kid, string spkiBase64, string spkiSha256)
    {
        if (!Regex.IsMatch(kid ?? "", @"\A[a-zA-Z0-9][a-zA-Z0-9._-]{0,63}\z",
            RegexOptions.CultureInvariant))
            throw Refuse(kid, "kid");
        spkiBase64 ??= "";
        spkiSha256 ??= "";
        if (spkiBase64.Length == 0 && spkiSha256.Length == 0) return null;
        if (spkiBase64.Length == 0 || spkiSha256.Length == 0) throw Refuse(kid, "partial");
        if (!Regex.IsMatch(spkiSha256, @"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant))
            throw Refuse(kid, "hash-shape");

        byte[] spki;
        try { spki = Convert.FromBase64String(spkiBase64); }
        catch (FormatException) { throw Refuse(kid, "base64"); }
        // Re-encoding must reproduce the input exactly, so padding or whitespace variants are
        // refused; the decoded key must be 64 to 128 bytes long.
        if (spki.Length is < 64 or > 128 || Convert.ToBase64String(spki) != spkiBase64)
            throw Refuse(kid, "base64");
        // Compares the decoded hex with the digest of the decoded key bytes in fixed time.
        if (!CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(spkiSha256), SHA256.HashData(spki)))
            throw Refuse(kid, "hash");

        using ECDsa key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(spki, out int bytesRead);
            // Refuse builds an InvalidOperationException, which the catch below does not
            // intercept, so this failure keeps its own rule name.
            if (bytesRead != spki.Length) throw Refuse(kid, "spki-length");
        }
        catch (CryptographicException) { throw Refuse(kid, "spki"); }
        if (key.KeySize != 256 || key.ExportParameters(false).Curve.Oid.Value != P256Oid)
            throw Refuse(kid, "curve");
        return spki;
    }

    private static InvalidOperationException Refuse(string kid, string rule) =>
        new($"Compiled release key pin for '{kid}' refused: {rule}.");
}
