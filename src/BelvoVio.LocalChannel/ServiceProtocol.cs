using System.IO.Pipes;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelvoVio.LocalChannel;

// Contract consts are duplicated between client and service on purpose. Each
// side must be able to read, and fail, without importing implementation code
// from the other side.
public static class ServiceProtocol
{
    public const int SchemaVersion = 1;
    public const string ServiceName = "BelvoVioInstallation";
    public const string ServiceDisplayName = "BelvoVio Installation";
    public const int CurrentExecutableDigestVersion = 1;
}

public static class ServiceProtocolImage
{
    public static bool IsInstallImagePath(string? sourceImagePath)
    {
        if (string.IsNullOrEmpty(sourceImagePath) || !Path.IsPathRooted(sourceImagePath))
            return false;

        // The full path resolves ".." segments, so a prefix such as "...\BelvoVio\..\Other" cannot
        // pass InPrefix.
        var normalized = NormalizePath(sourceImagePath);
        // Keep both product spellings valid until the service assembly is renamed.
        var leaf = Path.GetFileName(normalized);
        // Both prefixes compare case-insensitively, which means the two spellings match the same
        // leaf names.
        if (!leaf.StartsWith("Belvovio.Server.Installation",
                StringComparison.OrdinalIgnoreCase)
            && !leaf.StartsWith("BelvoVio.Server.Installation",
                StringComparison.OrdinalIgnoreCase))
            return false;
        var programData = Normalize(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "BelvoVio"));
        var programFiles = Normalize(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "BelvoVio"));
        var programFilesX86 = Normalize(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "BelvoVio"));

        // The image must lie under a BelvoVio folder in ProgramData, Program Files or Program
        // Files (x86).
        return InPrefix(programData, normalized)
            || InPrefix(programFiles, normalized)
            || InPrefix(programFilesX86, normalized);
    }

    private static string NormalizePath(string path) =>
        Normalize(Path.GetFullPath(path));

    /// <summary>
    /// Only trailing backslashes are trimmed, so paths are compared in backslash form only.
    /// </summary>
    private static string Normalize(string value) => value.TrimEnd('\\');
    /// <summary>
    /// The separator suffix prevents a sibling such as "BelvoVioX" from matching the "BelvoVio"
    /// prefix.
    /// </summary>
    private static bool InPrefix(string prefix, string path) => path.Equals(prefix, StringComparison.OrdinalIgnoreCase) || path.StartsWith(prefix + "\\", StringComparison.OrdinalIgnoreCase);
}

// Case-sensitive wire values. These names are stable contract vocabulary,
// not CLR enum names emitted by a serializer, so rename safety belongs here.
public static class EnvelopeOperation
{
    public const string Hello = "hello";
    public const string BindingStatus = "binding-status";
    public const string UpdaterGetStatus = "updater-get-status";
    public const string UpdaterInstallChannel = "updater-install-channel";
    public const string UpdaterCheckChannel = "updater-check-channel";
    public const string UpdaterRepair = "updater-repair";
    public const string UpdaterUninstallChannel = "updater-uninstall-channel";
    public const string UpdaterShowInTaskbarSetting = "updater-show-in-taskbar-setting";
    public const string SetupProviderId = "setup";

    /// <summary>
    /// Produces "providerId.localOperation", e.g. "setup" and "run" give "setup.run".
    /// </summary>
    public static string ExpandProviderOperation(string providerId, string localOperation) =>
        string.Concat(providerId, ".", localOperation);
}

// The raw form is protocol data; the ASCII-encoded form is one argv token.
public static class Base64Url
{
    public static string Encode(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');

    /// <summary>
    /// Any non-empty canonical unpadded base64url text is accepted; the empty string never is.
    /// </summary>
    public static bool IsCanonicalBase64Url(string text, out byte[]? bytes) =>
        SharedValues.IsBase64Url(text, false, 0, int.MaxValue, out bytes);

    public static bool NormalizeForJcs(string text, out string normalized) =>
        SharedValues.NormalizeBase64Url(text, out normalized);

    public static bool IsArgvBase64Url(string text, out byte[]? bytes)
    {
        bytes = null;
        // Visible ASCII exactly. Horizontal tab inside argv is not portable
        // across shells, so it is deliberately outside this grammar.
        foreach (var ch in text.AsSpan())
        {
            // Any control character, space or non-ASCII character rejects the token before it is
            // decoded.
            if (ch < 0x20 || ch > 0x7e)
                return false;
        }
        return IsCanonicalBase64Url(text, out bytes);
    }
}

// Deep copies let serializer-owned JsonElement values be reused safely
// across requests and replies.
public static class JsonElementValues
{
    /// <summary>
    /// The clone outlives the disposed document. Without it the JsonElement would refer to pooled
    /// memory that has already been returned.
    /// </summary>
    public static JsonElement Clone(ref Utf8JsonReader reader)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        return document.RootElement.Clone();
    }
}

public static partial class SharedValues
{
    /// <summary>
    /// Requires the lowercase hyphenated "D" text exactly. Uppercase, braces or surrounding
    /// whitespace fail the ordinal round-trip comparison.
    /// </summary>
    public static bool IsUuid(string value) =>
        Guid.TryParseExact(value, "D", out var guid) && string.Equals(guid.ToString("D"), value, StringComparison.Ordinal);

    // Unpadded base64url only. minBytes==0 means no minimum. Noncanonical
    // trailing bits cannot replay the exact text and are refused.
    public static bool IsBase64Url(string? value, bool allowEmpty, int minBytes, int maxBytes, out byte[]? bytes)
    {
        bytes = null;
        if (value is null)
            return false;
        // An empty string is accepted only when the caller allows it and sets no minimum.
        if (value.Length == 0)
            return allowEmpty && minBytes == 0;
        foreach (var ch in value.AsSpan())
        {
            if ((ch < 'A' || ch > 'Z') && (ch < 'a' || ch > 'z') && (ch < '0' || ch > '9') && ch != '-' && ch != '_')
                return false;
        }
        try
        {
            // Padding is restored only to satisfy Convert; the result is re-encoded below and
            // compared to the input.
            bytes = Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));
        }
        catch (FormatException)
        {
            return false;
        }
        // The round-trip comparison refuses texts whose unused trailing bits are nonzero, because
        // two texts would otherwise decode to the same bytes.
        if (bytes.Length < minBytes || bytes.Length > maxBytes || Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=') != value)
        {
            bytes = null;
            return false;
        }
        return true;
    }

    // JCS for the envelope's float64 fields: shortest round-trip ("R") with
    // lowercase "e" notation, never a leading '+'. Finite only — the caller
    // fails closed on Nan/Inf.
    public static bool TryJcsNumberToBytes(double value, Span<byte> destination, out int written)
    {
        // Fails closed: NaN and infinities yield false with written left at 0, so the caller
        // refuses rather than emitting non-JSON text.
        written = 0;
        if (!double.IsFinite(value))
            return false;
        // Negative zero compares equal to 0.0, so this reassignment turns -0 into +0 and the
        // output is "0", never "-0".
        if (value == 0.0)
            value = 0.0; // fold -0 into +0
        Span<char> buffer = stackalloc char[32];
        if (!value.TryFormat(buffer, out var length, "R", System.Globalization.CultureInfo.InvariantCulture))
            return false;
        var text = buffer[..length];
        // Without an exponent the "R" text is copied byte for byte, e.g. 1.5 becomes "1.5" and -42
        // becomes "-42". Any other character refuses the whole value.
        if (!text.Contains('E'))
        {
            // Pure plain decimal already (no 'E' present).
            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if ((ch < '0' || ch > '9') && ch != '.' && ch != '-')
                    return false; // hex-float or Infinity/NaN style text
                destination[i] = (byte)ch;
            }
            written = length;
            return true;
        }

        var index = 0;
        var negative = text[0] == '-';
        if (negative)
            index++;
        // Seventeen slots hold the longest shortest-round-trip significand of a double. A longer
        // mantissa would overrun this array.
        var digits = new char[17];
        var digitCount = 0;
        var seenDot = false;
        while (index < text.Length)
        {
            var ch = text[index];
            if (ch == 'E' || ch == 'e')
            {
                index++;
                break;
            }
            if (ch == '.')
                seenDot = true;
            else
                digits[digitCount++] = ch;
            index++;
        }

        // The exponent is read as a signed decimal, e.g. "1.5E-07" gives digits "15", exponent -7.
        var exponent = 0;
        var negativeExponent = false;
        while (index < text.Length)
        {
            var ch = text[index];
            if (ch == '+' || ch == '-')
                negativeExponent = ch == '-';
            else
                exponent = exponent * 10 + (ch - '0');
            index++;
        }
        if (negativeExponent)
            exponent = -exponent;

        var digitStart = 0;
        while (digitStart + 1 < digitCount && digits[digitStart] == '0')
            digitStart++;
        int decimalPoint;
        var firstDigit = 0;
        for (var i = 0; i < digitCount; i++, firstDigit++)
        {
            if (firstDigit == digitStart)
            {
                // One digit before the dot is the "R" scientific layout, so the decimal point sits
                // after one digit here. The first significant digit is then placed by exp below.
                decimalPoint = seenDot ? 1 : digitCount;
                // skip leading zeros after a non-canonical dot first-form
                while (i < digitCount && digits[i] == '0')
                    i++;
                decimalPoint -= i;
                // now digits[i..digitCount) is the significant span
                var sigCount = 0;
                while (i + sigCount < digitCount)
                    sigCount++;
                while (sigCount > 0 && digits[i + sigCount - 1] == '0')
                    sigCount--;
                if (sigCount == 0)
                {
                    destination[0] = (byte)'0';
                    written = 1;
                    return true;
                }
                var position = 0;
                if (negative)
                    destination[position++] = (byte)'-';
                // exp is the power of ten of the first significant digit. For "1.5E+21":
                // decimalPoint 1, exponent 21, exp 21.
                var exp = exponent + decimalPoint - 1;
                // Exponents 0 to 20 print in plain notation. For "1E+20" with one significant
                // digit, the branch below pads with zeros to "100000000000000000000".
                if (exp >= 0 && exp <= 20)
                {
                    // When every significant digit falls left of the decimal point, the value is
                    // an integer and gets zero padding with no dot.
                    if (exp + 1 >= sigCount)
                    {
                        for (var j = 0; j < sigCount; j++)
                            destination[position++] = (byte)digits[i + j];
                        for (var j = sigCount; j <= exp; j++)
                            destination[position++] = (byte)'0';
                        written = position;
                        return true;
                    }
                    // Otherwise the dot splits the digits, e.g. digits "12345" with exp 2 give
                    // "123.45".
                    for (var j = 0; j <= exp; j++)
                        destination[position++] = (byte)digits[i + j];
                    destination[position++] = (byte)'.';
                    for (var j = exp + 1; j < sigCount; j++)
                        destination[position++] = (byte)digits[i + j];
                    written = position;
                    return true;
                }

                // From -6 to -1 the value prints as a plain fraction, e.g. 1.5E-06 gives "0.0000015".
                if (exp >= -6 && exp < 0)
                {
                    destination[position++] = (byte)'0';
                    destination[position++] = (byte)'.';
                    for (var j = exp + 1; j < 0; j++)
                        destination[position++] = (byte)'0';
                    for (var j = 0; j < sigCount; j++)
                        destination[position++] = (byte)digits[i + j];
                    written = position;
                    return true;
                }

                // Otherwise the output is scientific with a lowercase "e" and an explicit sign, a
                // dot after the first digit when more follow, and no padded exponent digits. For
                // 1.5E-07 this gives "1.5e-7".
                destination[position++] = (byte)digits[i];
                if (sigCount > 1)
                    destination[position++] = (byte)'.';
                for (var j = 1; j < sigCount; j++)
                    destination[position++] = (byte)digits[i + j];
                destination[position++] = (byte)'e';
                var magnitude = exp < 0 ? -exp : exp;
                destination[position++] = (byte)(exp < 0 ? '-' : '+');
                // A double's exponent stays below 400, so three digits is the largest magnitude
                // this needs to print.
                if (magnitude >= 100)
                    destination[position++] = (byte)('0' + magnitude / 100 % 10);
                if (magnitude >= 10)
                    destination[position++] = (byte)('0' + magnitude / 10 % 10);
                destination[position++] = (byte)('0' + magnitude % 10);
                written = position;
                return true;
            }
        }
        // Reached only when no significant digit was found, and then the value is written as "0".
        destination[0] = (byte)'0';
        written = 1;
        return true;
    }

    /// <summary>
    /// This refusal text is shared by both sides when a float64 fails the JCS conversion.
    /// </summary>
    public const string WriteFloat64Refused =
        "NodeWriteFailed: finite float64 required for JCS";
}

// ── JSON shapes ─────────────────────────────────────────────────────

public sealed record EnvelopeRequest(
    int SchemaVersion,
    Guid SessionId,
    string ClientNonce,
    string ServerNonce,
    Guid RequestId,
    string Operation,
    JsonElement Payload);
