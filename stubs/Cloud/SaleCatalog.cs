// Part of the cloud stand-in (see Program.cs): the sales built from folders of media files.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelvoVio.Cloud;

/// <summary>
/// The sales the stand-in holds, each built from one folder of media files (`&lt;sales&gt;/&lt;saleId or name&gt;/`)
/// and kept in sales.json in the state folder. Every scan that finds a file added, changed or removed
/// gives it the sale's next sequence number and appends it to the sale's log; a manifest is the log
/// folded up to a watermark and the change feed is the log past a checkpoint.
/// </summary>
internal sealed partial class SaleCatalog
{
    internal const string IndexName = "index.json";
    private const long MaximumLength = 536_870_912, MaximumImage = 33_554_432;
    private static readonly string[] AllAudiences = ["consultant", "sales-company", "vet"];
    private readonly string path;
    private readonly List<Sale> sales;

    private SaleCatalog(string path, string root, List<Sale> sales)
    {
        this.path = path;
        Root = root;
        this.sales = sales;
    }

    internal string Root { get; }

    [GeneratedRegex(@"\A(?:lot)?([1-9][0-9]{0,8})[-_ .]", RegexOptions.IgnoreCase)]
    private static partial Regex LotName();

    internal static SaleCatalog Open(string stateDirectory, string root)
    {
        Directory.CreateDirectory(root);
        var path = Path.Combine(stateDirectory, "sales.json");
        var sales = File.Exists(path) ? JsonSerializer.Deserialize<List<Sale>>(File.ReadAllBytes(path)) ?? [] : [];
        return new SaleCatalog(path, Path.GetFullPath(root), sales);
    }

    /// <summary>The lots of a sale while it is assigned to the device's venue under that revision, else null.</summary>
    internal IReadOnlySet<int>? Lots(Device device, int saleId, Guid revision) => Use(sales =>
        sales.FirstOrDefault(s => s.SaleId == saleId && s.VenueId == device.VenueId && s.AssignmentRevision == revision) is { } sale
            ? sale.Items.Where(i => !i.Removed && i.LotId is not null).Select(i => i.LotId!.Value).ToHashSet() : null);

    /// <summary>The sales assigned to a venue, with their epochs.</summary>
    internal IReadOnlyList<(int SaleId, long Epoch)> Assigned(Guid venueId) => Use(sales =>
        sales.Where(s => s.VenueId == venueId).Select(s => (s.SaleId, s.SaleEpoch)).ToList());

    /// <summary>Scans the folders, then runs <paramref name="use"/> under the catalog's lock; saves what changed.</summary>
    internal T Use<T>(Func<List<Sale>, T> use, bool change = false)
    {
        lock (sales)
        {
            var changed = Scan();
            var result = use(sales);
            if (changed || change)
            {
                File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(sales));
                File.Move(path + ".tmp", path, overwrite: true);
            }
            return result;
        }
    }

    private bool Scan()
    {
        var changed = false;
        foreach (var folder in Directory.EnumerateDirectories(Root).Select(Path.GetFileName).Order(StringComparer.Ordinal))
        {
            if (folder!.StartsWith('.') || sales.Any(s => s.Folder == folder)) continue;
            // A folder named by digits is that sale; any other takes the next id above all in use.
            var id = int.TryParse(folder, out var named) && named > 0 && named.ToString() == folder ? named
                : sales.Select(s => s.SaleId).DefaultIfEmpty().Max() + 1;
            if (sales.Any(s => s.SaleId == id)) continue;
            sales.Add(new Sale { SaleId = id, Folder = folder, AssignmentRevision = Guid.NewGuid(), Generation = Guid.NewGuid() });
            changed = true;
        }
        foreach (var sale in sales) changed |= Scan(sale);
        return changed;
    }

    private bool Scan(Sale sale)
    {
        var folder = Path.Combine(Root, sale.Folder);
        var (lots, members, audiences) = Index(folder);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var changed = false;
        var files = Directory.Exists(folder) ? Directory.EnumerateFiles(folder).Order(StringComparer.Ordinal).ToArray() : [];
        foreach (var file in files)
        {
            var name = Path.GetFileName(file);
            if (name == IndexName || name.StartsWith('.')) continue;
            var info = new FileInfo(file);
            var lot = lots.TryGetValue(name, out var listed) ? listed
                : LotName().Match(name) is { Success: true } match ? int.Parse(match.Groups[1].Value) : (int?)null;
            var known = sale.Items.FirstOrDefault(i => i.File == name);
            bool Same(SaleItem item) => !item.Removed && item.LotId == lot && item.Members.SequenceEqual(members) && item.Audiences.SequenceEqual(audiences);
            if (known is not null && Same(known) && known.Length == info.Length && known.Written == info.LastWriteTimeUtc.Ticks)
            {
                seen.Add(name);
                continue;
            }
            string version;
            (string Mime, string Kind)? media;
            try
            {
                using var stream = File.OpenRead(file);
                var prefix = new byte[132];
                var count = stream.ReadAtLeast(prefix, prefix.Length, throwOnEndOfStream: false);
                media = Classify(name, prefix.AsSpan(0, count), stream.Length);
                stream.Position = 0;
                version = Convert.ToHexStringLower(SHA256.HashData(stream));
            }
            catch (IOException) { continue; }
            if (media is not { } kind) continue;
            seen.Add(name);
            if (known is not null && Same(known) && known.Version == version)
            {
                Put(sale, known with { Written = info.LastWriteTimeUtc.Ticks }, false);
                changed = true;
                continue;
            }
            Put(sale, new SaleItem(name, known?.RepresentationId ?? Guid.NewGuid(),
                known?.SourceId ?? sale.Items.Select(i => i.SourceId).DefaultIfEmpty().Max() + 1, version, info.Length,
                kind.Mime, kind.Kind, lot, ++sale.Sequence, members, audiences, info.LastWriteTimeUtc.Ticks, false), true);
            changed = true;
        }
        foreach (var gone in sale.Items.Where(i => !i.Removed && !seen.Contains(i.File)).ToArray())
        {
            Put(sale, gone with { ItemRevision = ++sale.Sequence, Removed = true }, true);
            changed = true;
        }
        return changed;
    }

    private static void Put(Sale sale, SaleItem item, bool logged)
    {
        sale.Items.RemoveAll(i => i.RepresentationId == item.RepresentationId);
        sale.Items.Add(item);
        if (logged) sale.Log.Add(item);
    }

    /// <summary>
    /// The media kinds the sync wire admits, told by their first bytes (a DICOM file by "DICM" after
    /// its 128-byte preamble), videos by their extension; anything else is not part of the sale.
    /// </summary>
    private static (string Mime, string Kind)? Classify(string name, ReadOnlySpan<byte> prefix, long length)
    {
        if (length is < 1 or > MaximumLength) return null;
        var image = length <= MaximumImage;
        if (image && prefix.StartsWith((byte[])[0xFF, 0xD8, 0xFF])) return ("image/jpeg", "study-image");
        if (image && prefix.StartsWith((byte[])[137, 80, 78, 71, 13, 10, 26, 10])) return ("image/png", "study-image");
        if (image && prefix.Length >= 12 && prefix[..4].SequenceEqual("RIFF"u8) && prefix.Slice(8, 4).SequenceEqual("WEBP"u8))
            return ("image/webp", "study-image");
        if (prefix.StartsWith("%PDF-"u8)) return ("application/pdf", "approved-pdf");
        if (prefix.Length >= 132 && prefix.Slice(128, 4).SequenceEqual("DICM"u8)) return ("application/octet-stream", "xray-htj2k");
        return Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".mp4" => ("video/mp4", "scope-video"),
            ".mov" => ("video/quicktime", "scope-video"),
            _ => null,
        };
    }

    /// <summary>
    /// The sale's optional index.json: `{"lots":{"&lt;file&gt;":lotId},"members":[ids],"audiences":[names]}`.
    /// Without it lots come from the file names (`12-front.jpg` is lot 12), the members are [1] and the
    /// audiences all three.
    /// </summary>
    private static (Dictionary<string, int> Lots, int[] Members, string[] Audiences) Index(string folder)
    {
        var lots = new Dictionary<string, int>(StringComparer.Ordinal);
        int[] members = [1];
        var audiences = AllAudiences;
        try
        {
            using var index = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(folder, IndexName)));
            var root = index.RootElement;
            if (root.TryGetProperty("lots", out var listed))
                foreach (var lot in listed.EnumerateObject())
                    if (lot.Value.TryGetInt32(out var id) && id > 0) lots[lot.Name] = id;
            if (root.TryGetProperty("members", out var ids) && ids.EnumerateArray().Select(i => i.GetInt32()).Where(i => i > 0)
                    .Distinct().Order().ToArray() is { Length: > 0 } chosen)
                members = chosen;
            if (root.TryGetProperty("audiences", out var names) && names.EnumerateArray().Select(n => n.GetString())
                    .Where(AllAudiences.Contains).Distinct().Order(StringComparer.Ordinal).ToArray() is { Length: > 0 } required)
                audiences = required!;
        }
        catch (Exception error) when (error is IOException or JsonException or InvalidOperationException or FormatException) { }
        return (lots, members, audiences);
    }
}

internal sealed class Sale
{
    public int SaleId { get; set; }
    public string Folder { get; set; } = "";
    public Guid? VenueId { get; set; }
    public string State { get; set; } = "active";
    public Guid AssignmentRevision { get; set; }
    public Guid Generation { get; set; }
    public long SaleEpoch { get; set; } = 1;
    public long Sequence { get; set; }
    public List<SaleItem> Items { get; set; } = [];
    /// <summary>Every change in sequence order: the item as it became, its ItemRevision the sequence.</summary>
    public List<SaleItem> Log { get; set; } = [];

    /// <summary>The live items as they stood at <paramref name="watermark"/>.</summary>
    internal IEnumerable<SaleItem> At(long watermark) => Log.Where(c => c.ItemRevision <= watermark)
        .GroupBy(c => c.RepresentationId).Select(g => g.Last()).Where(i => !i.Removed).OrderBy(i => i.RepresentationId);
}

internal sealed record SaleItem(string File, Guid RepresentationId, int SourceId, string Version, long Length, string Mime,
    string Kind, int? LotId, long ItemRevision, int[] Members, string[] Audiences, long Written, bool Removed);
