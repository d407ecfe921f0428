using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using BelvoVio.LocalChannel;

namespace BelvoVio.Venue.Pairing;

/// <summary>
/// The pairing JSON: the App's frames (held to the channel's own shapes), the cloud's check and
/// confirm replies, and the stored enrollment, which Encode writes in the confirm reply's shape.
/// </summary>
internal static class PairingWire
{
    private static readonly SearchValues<byte> Base64Url =
        SearchValues.Create("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789-_"u8);

    internal static PairingInput Input(byte[] frame)
    {
        using var document = Frame("pair", frame);
        var root = document.RootElement;
        return new PairingInput(ChannelWire.Id(root, "pairingId"), ChannelWire.Text(root, "pairingCode"));
    }

    internal static string CheckInput(byte[] frame)
    {
        using var document = Frame("checkPair", frame);
        return ChannelWire.Text(document.RootElement, "pairingCode");
    }

    internal static Guid ConfirmInput(byte[] frame)
    {
        using var document = Frame("confirmPair", frame);
        return ChannelWire.Id(document.RootElement, "pairingId");
    }

    /// <summary>
    /// The check reply; serverName is null when the invitation names no server.
    /// </summary>
    internal static PairingChecked Checked(byte[] content)
    {
        using var document = ChannelWire.Parse(content);
        var root = document.RootElement;
        ChannelWire.Fields(root, "pairingId", "issuer", "venueId", "venueName", "companyName", "serverName",
            "invitationExpiresUtc", "reservationExpiresUtc");
        return new PairingChecked(ChannelWire.Id(root, "pairingId"), ChannelWire.Text(root, "issuer"),
            ChannelWire.Id(root, "venueId"), ChannelWire.Text(root, "venueName"),
            ChannelWire.Text(root, "companyName"),
            root.GetProperty("serverName").ValueKind == JsonValueKind.Null ? null : ChannelWire.Text(root, "serverName"),
            Utc(root, "invitationExpiresUtc"), Utc(root, "reservationExpiresUtc"));
    }

    /// <summary>
    /// The confirm reply or the stored plaintext, bound to this issuer, pairing and venue; the
    /// credential must name the issued server.
    /// </summary>
    internal static EnrollmentRecord Enrollment(byte[] bytes, PairingOptions options, Guid pairingId, Guid venue)
    {
        using var document = ChannelWire.Parse(bytes);
        var root = document.RootElement;
        ChannelWire.Fields(root, "pairingId", "issuer", "venueId", "venueServerId", "credentialRevision",
            "enrollmentEpoch", "credential");
        if (ChannelWire.Id(root, "pairingId") != pairingId || ChannelWire.Text(root, "issuer") != options.Issuer
            || ChannelWire.Id(root, "venueId") != venue)
            throw new PairingRefusal(integrity: true);
        var serverId = ChannelWire.Id(root, "venueServerId");
        var revision = ChannelWire.Id(root, "credentialRevision");
        var epoch = ChannelWire.Id(root, "enrollmentEpoch");
        return new EnrollmentRecord(pairingId, options.Issuer, venue, serverId, revision, epoch,
            Credential(root.GetProperty("credential"), serverId));
    }

    internal static byte[] Encode(EnrollmentRecord record)
    {
        // Sized so the writer never grows it: a grown buffer would leave the credential behind.
        var buffer = new ArrayBufferWriter<byte>(1024);
        try
        {
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                writer.WriteString("pairingId", record.PairingId);
                writer.WriteString("issuer", record.Issuer);
                writer.WriteString("venueId", record.VenueId);
                writer.WriteString("venueServerId", record.ServerId);
                writer.WriteString("credentialRevision", record.Revision);
                writer.WriteString("enrollmentEpoch", record.Epoch);
                writer.WriteString("credential", record.Credential);
                writer.WriteEndObject();
            }
            return buffer.WrittenSpan.ToArray();
        }
        finally { buffer.Clear(); }
    }

    private static JsonDocument Frame(string operation, byte[] frame)
    {
        var document = ChannelWire.Parse(frame);
        try
        {
            ChannelWire.Payload(operation, document.RootElement, ChannelRole.Venue, PeerKind.App);
            return document;
        }
        catch
        {
            document.Dispose();
            throw;
        }
    }

    private static DateTime Utc(JsonElement root, string name) =>
        root.GetProperty(name) is { ValueKind: JsonValueKind.String } item && item.TryGetDateTime(out var value)
            && value.Kind == DateTimeKind.Utc ? value : throw new PairingRefusal(integrity: true);

    // tvv_<server id, 32 hex>.<43 base64url characters>, taken from the raw bytes so the secret
    // never becomes a string.
    private static byte[] Credential(JsonElement item, Guid serverId)
    {
        if (item.ValueKind != JsonValueKind.String) throw new PairingRefusal(integrity: true);
        var value = JsonMarshal.GetRawUtf8Value(item)[1..^1];
        var prefix = Encoding.ASCII.GetBytes($"tvv_{serverId:N}.");
        if (value.Length != prefix.Length + 43 || !value.StartsWith(prefix)
            || value[prefix.Length..].ContainsAnyExcept(Base64Url))
            throw new PairingRefusal(integrity: true);
        return value.ToArray();
    }
}
