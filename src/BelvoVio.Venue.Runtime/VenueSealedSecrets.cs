// Protected venue files. Each named secret is one small sealed file in the venue directory, sealed through
// the installation's protector under a purpose bound to the service, installation, issuer, venue and
// server. A new write is read back and unsealed before it counts. An envelope written for another venue
// or server is reported as foreign and is never unsealed.
namespace BelvoVio.Venue.Runtime;

using System.Text.Json;
using BelvoVio.Venue.Storage;

internal sealed class VenueSealedSecrets
{
    /// <summary>
    /// Allowlist of secret names; RequireName refuses any other, so a name both fixes the file name
    /// and enters the purpose string.
    /// </summary>
    internal static readonly string[] Names = ["store-master", "tls-key"];
    /// <summary>
    /// Disallowing unmapped members refuses envelope JSON with any extra property, and MaxDepth 2
    /// caps nesting at the flat object plus its values.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, MaxDepth = 2 };
    private string directory;
    private VenueSecretBinding binding;
    private IVenueSecretProtector protector;
    /// <summary>
    /// Called with the directory or a file path before and after each file step; a throw from it
    /// stops the load or write at that point.
    /// </summary>
    private Action<string> check;
    private readonly StoreFiles disk;

    public VenueSealedSecrets(string directory, VenueSecretBinding binding, IVenueSecretProtector protector, Action<string> check, StoreFiles? files = null)
    {
        this.directory = directory;
        this.binding = binding;
        this.protector = protector;
        this.check = check;
        disk = files ?? new StoreFiles();
    }

    private static void RequireName(string name)
    {
        if (!Names.Contains(name)) throw new VenueRuntimeRefusal();
    }

    /// <summary>
    /// For example, "tls-key" maps to tls-key.tvs inside the venue directory.
    /// </summary>
    private string PathOf(string name) => Path.Combine(directory, name + ".tvs");

    /// <summary>
    /// Every binding field and the secret name go into the purpose, so each name and binding yields
    /// a distinct purpose for Protect and Unprotect.
    /// </summary>
    private byte[] Purpose(string name) => System.Text.Encoding.UTF8.GetBytes(
        $"BelvoVio/venue-runtime/v1/{name}/{binding.ServiceName}/{binding.ServiceSid}/{binding.InstallationId:D}/{binding.Issuer}/{binding.VenueId:D}/{binding.ServerId:D}");

    private Envelope? Load(string name)
    {
        if (!binding.Valid) throw new VenueRuntimeRefusal();
        RequireName(name);
        var path = PathOf(name);
        check(directory);
        check(path);
        // A missing file yields null, which Inspect reports as Absent and Read turns into a
        // refusal.
        if (!File.Exists(path)) return null;
        byte[] bytes;
        using (var stream = disk.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.None))
        {
            // The length is bounded to 2..32768 bytes before the buffer is allocated from it.
            if (stream.Length is < 2 or > 32768) throw new VenueRuntimeRefusal();
            bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
        }
        using var document = JsonDocument.Parse(bytes);
        // The duplicate-key check runs on the parsed document before deserialization.
        VenueWire.NoDuplicates(document.RootElement, null);
        var envelope = JsonSerializer.Deserialize<Envelope>(document.RootElement, Json) ?? throw new VenueRuntimeRefusal();
        // Venue and server are only checked for being non-empty here, so Inspect can still
        // classify a well-formed envelope from elsewhere as Foreign.
        if (envelope.V != 1 || envelope.Name != name || envelope.VenueId == Guid.Empty || envelope.ServerId == Guid.Empty
            || envelope.Sealed is not { Length: > 0 and <= 30000 }) throw new VenueRuntimeRefusal();
        return envelope;
    }

    internal VenueSecretState Inspect(string name)
    {
        var envelope = Load(name);
        if (envelope is null) return VenueSecretState.Absent;
        // Both ids must match the binding for Current; a mismatch in either one gives Foreign.
        return envelope.VenueId == binding.VenueId && envelope.ServerId == binding.ServerId
            ? VenueSecretState.Current : VenueSecretState.Foreign;
    }

    internal byte[] Read(string name)
    {
        var envelope = Load(name) ?? throw new VenueRuntimeRefusal();
        // A foreign envelope is refused before base64 decoding, so it never reaches Unprotect.
        if (envelope.VenueId != binding.VenueId || envelope.ServerId != binding.ServerId) throw new VenueRuntimeRefusal();
        byte[] sealedBytes;
        try { sealedBytes = Convert.FromBase64String(envelope.Sealed); }
        catch (FormatException) { throw new VenueRuntimeRefusal(); }
        try
        {
            var value = protector.Unprotect(sealedBytes, Purpose(name));
            // An unsealed value outside 1..4096 bytes is zeroed before the refusal, so the caller
            // never receives it.
            if (value.Length is < 1 or > 4096)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(value);
                throw new VenueRuntimeRefusal();
            }
            return value;
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(sealedBytes); }
    }

    internal void WriteNew(string name, byte[] value)
    {
        // Only a Current secret blocks the write; Absent and Foreign are replaced. Inspect also
        // throws on a malformed existing file, which blocks the write too.
        if (value.Length is < 1 or > 4096 || Inspect(name) == VenueSecretState.Current) throw new VenueRuntimeRefusal();
        var sealed_ = protector.Protect(value, Purpose(name));
        try
        {
            // The cap keeps the envelope loadable: 16384 sealed bytes encode to 21848 base64
            // characters, under Load's 30000 limit.
            if (sealed_.Length is < 1 or > 16384) throw new VenueRuntimeRefusal();
            var envelope = new Envelope(1, name, binding.VenueId, binding.ServerId, Convert.ToBase64String(sealed_));
            var encoded = JsonSerializer.SerializeToUtf8Bytes(envelope, Json);
            var path = PathOf(name);
            var temp = path + ".new";
            check(path);
            check(temp);
            // The envelope goes to the .new sibling and is flushed with Flush(true) before Replace
            // gives it the final name.
            using (var stream = disk.Open(temp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.None))
            {
                stream.Write(encoded);
                stream.Flush(true);
            }
            check(temp);
            StoreDurability.Replace(disk, temp, path);
            check(path);
            StoreDurability.TryFlushDirectory(directory);
            // Read back, unseal, require equality. Anything less is a refusal, not a file.
            var back = Read(name);
            try
            {
                // FixedTimeEquals compares every byte instead of stopping at the first difference.
                if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(back, value)) throw new VenueRuntimeRefusal();
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(back); }
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(sealed_); }
    }

    /// <summary>
    /// A fixed label keeps the directory and binding out of any formatted output.
    /// </summary>
    public override string ToString() => "[venue sealed secrets]";

    private sealed record Envelope(int V, string Name, Guid VenueId, Guid ServerId, string Sealed);
}
