/*
 * Frames, parses and validates the local channel's JSON requests. ReadAsync and WriteAsync move
 * one frame over a stream, with a 4-byte little-endian length before the body. Parse turns the
 * frame bytes into a JsonDocument only after it passes the encoding, depth and duplicate-name
 * checks. Payload then checks one operation's params element against that operation's exact field
 * set, using the shared helpers and the connection's role and peer. Each refusal raised here is a
 * ChannelRefusedException with the same fixed "refused" reason, so no frame content reaches the
 * message.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BelvoVio.LocalChannel;

/// <summary>4-byte little-endian length prefixed JSON frames (spec 10). The length
/// is rejected before allocation; an empty, oversized, non-UTF-8 or
/// duplicate-key frame drops without interpolating its bytes (fixed marker only).</summary>
public static class ChannelWire
{
    public const int MaxFrame = 4096;

    /// <summary>
    /// Exactly 20 characters from the digits and the uppercase letters other than I, L, O and U; \A
    /// and \z anchor the whole string, so a trailing newline also fails.
    /// </summary>
    private const string PairingCodePattern = "\\A[0123456789ABCDEFGHJKMNPQRSTVWXYZ]{20}\\z";

    /// <summary>
    /// The second argument makes decoding throw on invalid bytes, which Parse relies on; the first
    /// means no BOM is emitted.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    public static async Task<byte[]> ReadAsync(Stream stream, CancellationToken cancellation)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellation);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        // The length is checked before the buffer is allocated, so a header claiming 0 or more
        // than 4096 bytes costs no memory.
        if (length is < 1 or > MaxFrame) throw new ChannelRefusedException("refused");
        var frame = new byte[(int)length];
        // If the stream ends early or the read is cancelled, the partly filled frame is zeroed
        // before the exception propagates.
        try { await stream.ReadExactlyAsync(frame, cancellation); return frame; }
        catch { CryptographicOperations.ZeroMemory(frame); throw; }
    }

    public static async Task WriteAsync(Stream stream, ReadOnlyMemory<byte> frame, CancellationToken cancellation)
    {
        if (frame.Length is < 1 or > MaxFrame) throw new ChannelRefusedException("refused");
        var header = new byte[4];
        // The length is at most 4096 here, so the signed write yields the same four bytes that
        // ReadAsync reads as unsigned.
        BinaryPrimitives.WriteInt32LittleEndian(header, frame.Length);
        await stream.WriteAsync(header, cancellation);
        await stream.WriteAsync(frame, cancellation);
        await stream.FlushAsync(cancellation);
    }

    // Disposing the document is the caller's job.
    internal static JsonDocument Parse(byte[] bytes)
    {
        try
        {
            // The UTF-8 byte order mark is refused even though the JSON parser would otherwise
            // accept it.
            if (bytes.Length is < 1 or > MaxFrame || bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
                throw new ChannelRefusedException("refused");
            Utf8.GetCharCount(bytes);  // overlong / surrogate-invalid UTF-8 throws
            // Nesting deeper than 4 makes Parse throw, and the outer catch turns that into a plain
            // refusal.
            var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
            try { Unique(document.RootElement); return document; }
            catch { document.Dispose(); throw; }
        }
        catch { throw new ChannelRefusedException("refused"); }
    }

    private static void Unique(JsonElement item)
    {
        if (item.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var field in item.EnumerateObject())
            {
                // Names are compared ordinally, so "id" and "Id" are distinct, but any repeat at
                // any depth refuses the whole frame.
                if (!names.Add(field.Name)) throw new ChannelRefusedException("refused");
                Unique(field.Value);
            }
        }
        else if (item.ValueKind == JsonValueKind.Array) foreach (var element in item.EnumerateArray()) Unique(element);
    }

    // Exact field sets: required and order-independent, extras refused.
    internal static void Fields(JsonElement item, params string[] names)
    {
        // Together with Unique, a matching count plus every name present means the set is exact.
        // For example, Fields(p, "a", "b") accepts {"b":1,"a":2}, refuses {"a":1} on the count and
        // refuses {"a":1,"c":2} on the lookup. Fields(p) accepts only {}.
        if (item.ValueKind != JsonValueKind.Object || item.EnumerateObject().Count() != names.Length
            || names.Any(n => !item.TryGetProperty(n, out _))) throw new ChannelRefusedException("refused");
    }

    internal static string Text(JsonElement item, string name)
    {
        // Callers run Fields first, so the property is known to exist. A number or null is refused
        // rather than converted to text.
        if (item.GetProperty(name).ValueKind != JsonValueKind.String) throw new ChannelRefusedException("refused");
        return item.GetProperty(name).GetString()!;
    }

    internal static Guid Id(JsonElement item, string name)
    {
        // Format "D" accepts only the 36-character hyphenated form, without braces.
        if (!Guid.TryParseExact(Text(item, name), "D", out var id) || id == Guid.Empty)
            throw new ChannelRefusedException("refused");
        return id;
    }

    // 32 random bytes, canonical padded standard base64 (44 chars, spec 9).
    internal static string Nonce(JsonElement item, string name)
    {
        var text = Text(item, name);
        try
        {
            var bytes = Convert.FromBase64String(text);
            // The round trip refuses text that decodes but differs from the encoder's own output,
            // such as embedded whitespace. 32 bytes always encode to 44 characters ending in one
            // "=".
            if (bytes.Length == 32 && Convert.ToBase64String(bytes) == text) return text;
        }
        catch (FormatException) { }
        throw new ChannelRefusedException("refused");
    }

    internal static string Operation(JsonElement p)
    {
        // The operation named inside params must pass ChannelPolicy.BoundOperation before it is
        // returned.
        if (!ChannelPolicy.BoundOperation(Text(p, "operation"))) throw new ChannelRefusedException("refused");
        return Text(p, "operation");
    }

    // The strict, bounded shape of the idle-point request (spec 10). Absent
    // securityFix keeps the deferrable meaning; it never defaults to true.
    public static PrepareForUpdateRequest PrepareForUpdate(JsonElement p)
    {
        // Whether securityFix is present decides which exact field set applies.
        var withFix = p.ValueKind == JsonValueKind.Object && p.TryGetProperty("securityFix", out _);
        if (withFix) Fields(p, "updateAttemptId", "applyBudgetSeconds", "securityFix"); else Fields(p, "updateAttemptId", "applyBudgetSeconds");
        var attempt = Id(p, "updateAttemptId");
        var budgetElement = p.GetProperty("applyBudgetSeconds");
        // TryGetInt32 refuses fractions and out-of-range numbers; the budget must be 1 to 3600
        // seconds.
        if (!budgetElement.TryGetInt32(out var budget) || budget is < 1 or > 3600) throw new ChannelRefusedException("refused");
        // An absent flag yields false. A present flag must be a JSON boolean, so "true" written as
        // a string is refused.
        var fix = withFix && (p.GetProperty("securityFix").ValueKind == JsonValueKind.True ? true
            : p.GetProperty("securityFix").ValueKind == JsonValueKind.False ? false : throw new ChannelRefusedException("refused"));
        return new PrepareForUpdateRequest(attempt, budget, fix);
    }

    // The only accepted read-only flag (spec 10): `{"reasons":true}`. Empty
    // params is the plain request; anything else is refused.
    public static bool StatusReasons(JsonElement p)
    {
        // A non-object falls through to Fields(p), which refuses it.
        if (p.ValueKind == JsonValueKind.Object && p.TryGetProperty("reasons", out var flag))
        {
            Fields(p, "reasons");
            if (flag.ValueKind != JsonValueKind.True) throw new ChannelRefusedException("refused");
            return true;
        }
        Fields(p);
        return false;
    }

    // A positive JSON integer written without sign, leading zeros or exponent.
    public static int ClinicId(JsonElement p)
    {
        var element = p.GetProperty("clinicId");
        // The raw-text pattern refuses signs, leading zeros, fractions and exponents. Ten digits
        // can still overflow, e.g. 9999999999 matches the pattern but fails TryGetInt32.
        if (element.ValueKind != JsonValueKind.Number || !Regex.IsMatch(element.GetRawText(), "\\A[1-9][0-9]{0,9}\\z")
            || !element.TryGetInt32(out var id) || id < 1) throw new ChannelRefusedException("refused");
        return id;
    }

    public static (int gatewayId, string gatewayToken) LinkGateway(JsonElement p)
    {
        Fields(p, "gatewayId", "gatewayToken");
        var element = p.GetProperty("gatewayId");
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var id) || id <= 0)
            throw new ChannelRefusedException("refused");
        var token = Text(p, "gatewayToken");
        // The token must be "tvg_" followed by exactly 43 letters, digits, underscores or hyphens.
        if (!Regex.IsMatch(token, "\\Atvg_[A-Za-z0-9_-]{43}\\z")) throw new ChannelRefusedException("refused");
        return (id, token);
    }

    /// <summary>
    /// Produces the same 44-character padded form that Nonce accepts.
    /// </summary>
    internal static string NewNonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    // The exact params shape of every operation (spec 10); anything unknown is refused.
    internal static void Payload(string op, JsonElement p, ChannelRole role, PeerKind peer)
    {
        // Each case either returns or breaks to the end of the method; an operation name not
        // listed here is refused.
        switch (op)
        {
            case "status":
                StatusReasons(p);
                return;
            case "resume":
            case "hello":
            case "selfTest":
            case "checkNow":
            case "setupStatus":
            case "readUpdateAuthority":
            case "updateStatus":
                Fields(p);
                return;
            case "setContext":
                // The role decides the single field: Venue requires a venueId GUID, Gateway a
                // clinicId number, and any other role is refused.
                if (role == ChannelRole.Venue)
                {
                    Fields(p, "venueId");
                    Id(p, "venueId");
                    return;
                }
                if (role == ChannelRole.Gateway)
                {
                    Fields(p, "clinicId");
                    ClinicId(p);
                    return;
                }
                throw new ChannelRefusedException("refused");
            case "bindPair":
                Fields(p, "bindingNonce", "operation");
                Nonce(p, "bindingNonce");
                // The operation being bound must also be one that ChannelPolicy.RoleOperation
                // allows for this connection's role.
                if (!ChannelPolicy.RoleOperation(role, Operation(p))) throw new ChannelRefusedException("refused");
                break;
            case "authorizePair":
            {
                Fields(p, "authorizationId", "appProcessId", "bindingNonce", "contextRevision", "operation");
                Id(p, "authorizationId");
                Nonce(p, "bindingNonce");
                var operation = Operation(p);
                if (!ChannelPolicy.RoleOperation(role, operation)) throw new ChannelRefusedException("refused");
                var revision = p.GetProperty("contextRevision");
                // A null contextRevision is allowed only when the bound operation is checkPair;
                // otherwise it must be a non-empty GUID string.
                if (revision.ValueKind == JsonValueKind.Null ? operation != "checkPair" : Id(p, "contextRevision") == Guid.Empty)
                    throw new ChannelRefusedException("refused");
                // The process id must be a number that fits an unsigned 32-bit integer and is not
                // zero.
                if (!p.GetProperty("appProcessId").TryGetUInt32(out var processId) || processId == 0)
                    throw new ChannelRefusedException("refused");
                break;
            }
            case "checkPair":
                Fields(p, "pairingCode");
                // Only a Venue connection may check a pairing code.
                if (role != ChannelRole.Venue || !Regex.IsMatch(Text(p, "pairingCode"), PairingCodePattern))
                    throw new ChannelRefusedException("refused");
                break;
            case "confirmPair":
                Fields(p, "pairingId");
                Id(p, "pairingId");
                if (role != ChannelRole.Venue) throw new ChannelRefusedException("refused");
                break;
            case "pair":
                Fields(p, "pairingId", "pairingCode");
                Id(p, "pairingId");
                if (role != ChannelRole.Venue || !Regex.IsMatch(Text(p, "pairingCode"), PairingCodePattern))
                    throw new ChannelRefusedException("refused");
                break;
            case "linkGateway":
                if (role != ChannelRole.Gateway) throw new ChannelRefusedException("refused");
                LinkGateway(p);
                return;
            case "prepareForUpdate":
                PrepareForUpdate(p);
                return;
            case "returnToPreviousGateway":
                Fields(p, "migrationId");
                Id(p, "migrationId");
                return;
            case "migrateGateway":
                Fields(p, "step");
                if (Text(p, "step") is not ("detect" or "prepare" or "proof" or "cutover" or "finalize"))
                    throw new ChannelRefusedException("refused");
                break;
            case "removeRole":
                Fields(p, "mode");
                if (Text(p, "mode") is not ("retainData" or "decommission")) throw new ChannelRefusedException("refused");
                break;
            case "setIngressMode":
                // The peer decides the second field: an updater must send migrationId and any
                // other peer proofCallingAe, so swapping them fails the exact field-set check.
                Fields(p, "mode", peer == PeerKind.Updater ? "migrationId" : "proofCallingAe");
                if (Text(p, "mode") is not ("off" or "proofOnly" or "normal")) throw new ChannelRefusedException("refused");
                if (peer == PeerKind.Updater)
                {
                    Id(p, "migrationId");
                    return;
                }
                // The calling AE must be 1 to 16 uppercase letters, digits or underscores.
                if (!Regex.IsMatch(Text(p, "proofCallingAe"), "\\A[A-Z0-9_]{1,16}\\z")) throw new ChannelRefusedException("refused");
                break;
            case "appStarted":
            case "appStartFailed":
                Fields(p, "version");
                // "2.10.3" and "2.10.3-dev.7" pass; "v2.10.3" and "2.10" fail.
                if (!Regex.IsMatch(Text(p, "version"), "\\A[0-9]{1,5}\\.[0-9]{1,5}\\.[0-9]{1,5}(?:-dev\\.[0-9]{1,9})?\\z"))
                    throw new ChannelRefusedException("refused");
                break;
            default:
                throw new ChannelRefusedException("refused");
        }
    }
}
