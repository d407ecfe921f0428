using System.Text.Json;
using System.Text.Json.Serialization;
using BelvoVio.Venue.Storage;

namespace BelvoVio.Venue.Runtime;

/// <summary>
/// The certificate record as one JSON file in the venue directory. It is checked with the ledger's rules
/// when read and before it is written, and replaced whole through a flushed side file.
/// </summary>
internal sealed class VenueCertificateStore(string directory, StoreFiles? files = null,
    string name = "certificate.json") : IVenueCertificateStore
{
    /// <summary>A 64 KiB chain with every character escaped, plus the ledger, stays under this.</summary>
    internal const int MaximumBytes = 512 * 1024;
    private static readonly JsonSerializerOptions Json = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        IgnoreReadOnlyProperties = true,
    };
    private readonly StoreFiles disk = files ?? new StoreFiles();
    private string File => Path.Combine(directory, name);

    /// <summary>No file gives null: the lifecycle then starts an empty record.</summary>
    public VenueCertificateRecord Load()
    {
        disk.Check(File);
        if (!System.IO.File.Exists(File)) return null!;
        byte[] bytes;
        using (var stream = disk.Open(File, FileMode.Open, FileAccess.Read, FileShare.Read, 4096))
        {
            if (stream.Length is < 2 or > MaximumBytes) throw new VenueRuntimeRefusal();
            bytes = new byte[stream.Length];
            stream.ReadExactly(bytes);
        }
        using var document = JsonDocument.Parse(bytes);
        VenueWire.NoDuplicates(document.RootElement);
        var record = document.RootElement.Deserialize<VenueCertificateRecord>(Json) ?? throw new VenueRuntimeRefusal();
        VenueCertificateLedger.Require(record);
        return record;
    }

    public void Save(VenueCertificateRecord record)
    {
        VenueCertificateLedger.Require(record);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(record, Json);
        if (bytes.Length > MaximumBytes) throw new VenueRuntimeRefusal();
        // A crash leaves the old record or the new one, never a torn file.
        var temporary = File + ".new";
        using (var stream = disk.Open(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096))
        {
            stream.Write(bytes);
            StoreDurability.FlushFile(stream);
        }
        StoreDurability.Replace(disk, temporary, File);
        StoreDurability.TryFlushDirectory(directory);
    }
}
