/*
 * Seals short secrets with a machine-bound protector and wraps the ciphertext as a prefixed Base64
 * string; Open reverses this. The protector purpose is built from one of two allowlisted service
 * names and one of two secret names. An envelope sealed under one pairing is therefore handed a
 * different purpose under any other pairing. Plaintext byte buffers are zeroed after use when
 * sealing and when opening.
 */
using System.Security.Cryptography;
using System.Text;

namespace BelvoVio.Server.Core.Security;

public sealed class MachineSecretEnvelope
{
    public const string Prefix = "tv-machine-v1:";
    public const int MaximumSecretBytes = 4096;
    public const int MaximumCiphertextBytes = 16 * 1024;
    private readonly IMachineSecretProtector _protector;
    private readonly byte[] _purpose;

    public MachineSecretEnvelope(
        IMachineSecretProtector protector, string serviceName, string secretName)
    {
        if (serviceName != "BelvoVioGateway" && serviceName != "BelvoVioGatewayTest")
            throw new ArgumentException("Unknown service identity.", nameof(serviceName));
        if (secretName != "gateway-token" && secretName != "device-credential")
            throw new ArgumentException("Unknown secret purpose.", nameof(secretName));
        _protector = protector ?? throw new ArgumentNullException(nameof(protector));
        _purpose = Encoding.UTF8.GetBytes(
            "BelvoVio/machine-secret/v1/" + serviceName + "/" + secretName);
    }

    public string Seal(string secret)
    {
        // The 4096-byte limit applies to the UTF-8 byte count, not the character count.
        if (string.IsNullOrEmpty(secret) || Encoding.UTF8.GetByteCount(secret) > MaximumSecretBytes)
            throw new ArgumentException("Secret length is outside the allowed bounds.", nameof(secret));
        byte[] raw = Encoding.UTF8.GetBytes(secret);
        try
        {
            byte[] ciphertext = _protector.Protect(raw, _purpose);
            // Empty or oversized protector output is rejected, so Seal never returns an envelope
            // that Open's matching bounds would refuse.
            if (ciphertext.Length > MaximumCiphertextBytes || ciphertext.Length == 0)
                throw new CryptographicException("Machine protection returned an invalid envelope.");
            return Prefix + Convert.ToBase64String(ciphertext);
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>
    /// 16384 ciphertext bytes encode to at most ceil(16384/3) * 4 = 21848 Base64 characters.
    /// </summary>
    public string Open(string envelope)
    {
        // Cheap prefix and length checks run before any Base64 decoding or unprotect call.
        if (envelope is null || !envelope.StartsWith(Prefix, StringComparison.Ordinal) ||
            envelope.Length > Prefix.Length + 21_848)
            throw new CryptographicException("Invalid machine-secret envelope.");
        byte[] ciphertext;
        try { ciphertext = Convert.FromBase64String(envelope[Prefix.Length..]); }
        catch (FormatException) { throw new CryptographicException("Invalid machine-secret envelope."); }
        if (ciphertext.Length > MaximumCiphertextBytes || ciphertext.Length == 0)
            throw new CryptographicException("Invalid machine-secret envelope.");

        // Whatever Unprotect throws propagates unchanged; raw is zeroed only once it has been
        // returned.
        byte[] raw = _protector.Unprotect(ciphertext, _purpose);
        try
        {
            if (raw.Length > MaximumSecretBytes || raw.Length == 0)
                throw new CryptographicException("Invalid protected secret length.");
            // This UTF8Encoding throws on invalid byte sequences instead of substituting
            // replacement characters.
            try { return new UTF8Encoding(false, true).GetString(raw); }
            catch (DecoderFallbackException) { throw new CryptographicException("Invalid protected secret encoding."); }
        }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }
}
