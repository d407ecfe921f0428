using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using BelvoVio.Server.Installation;
using BelvoVio.Server.Stubs;
using BelvoVio.Tests.Pairing;
using BelvoVio.Venue.Runtime;
using BelvoVio.Venue.Sync;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelvoVio.Tests.Runtime;

// The venue runtime of a venue paired on its channel, against the cloud stand-in serving a sale folder.
[Collection("cloud")]
public sealed class VenueRuntimeTests(CloudFixture cloud) : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("belvovio-runtime-").FullName;
    private static readonly HttpClient Operator = new() { BaseAddress = new Uri(ChannelIdentity.Compiled.ApiOrigin) };

    public void Dispose() => Directory.Delete(root, recursive: true);

    private readonly Dictionary<string, byte[]> files = new()
    {
        ["1-front.jpg"] = [0xFF, 0xD8, 0xFF, 0xE0, .. RandomNumberGenerator.GetBytes(3000)],
        ["1-report.pdf"] = [.. "%PDF-1.7 "u8, .. RandomNumberGenerator.GetBytes(2000)],
        ["2-hock.dcm"] = [.. new byte[128], .. "DICM"u8, .. RandomNumberGenerator.GetBytes(1_500_000)],
    };

    // A sale folder assigned to a new venue, and the venue's runtime once it is paired and holds every file.
    private async Task<(VenuePairingTests.Venue Venue, VenueRuntime Runtime, Guid VenueId, int SaleId, SyncState Sale)> Synced(string dataDir)
    {
        var (venueId, saleId) = (Guid.NewGuid(), Random.Shared.Next(1000, 1_000_000));
        var folder = Directory.CreateDirectory(Path.Combine(cloud.StateDirectory, "sales", saleId.ToString())).FullName;
        foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(folder, name), bytes);
        (await Operator.PutAsJsonAsync($"/operator/sales/{saleId}", new { venueId })).EnsureSuccessStatusCode();

        // The runtime waits for the enrollment, then starts from it.
        var venue = await VenuePairingTests.Venue.Start(dataDir, venueId);
        var runtime = new VenueRuntime(venue.Pairing, dataDir, new KeyFileProtector(dataDir), NullLogger<VenueRuntime>.Instance);
        await runtime.StartAsync(default);
        var check = await venue.Bound("checkPair", new { pairingCode = await VenuePairingTests.Invite(venueId) });
        await venue.Bound("confirmPair", new { pairingId = check.GetProperty("status").GetProperty("pairingId").GetGuid() });
        SyncState? sale = null;
        for (var wait = 0; wait < 600 && sale?.Held.Count != files.Count; wait++, await Task.Delay(100))
            sale = runtime.State?.Snapshot.Sales.GetValueOrDefault(saleId);
        Assert.Equal(files.Count, sale?.Held.Count);
        return (venue, runtime, venueId, saleId, sale!);
    }

    [Fact]
    public async Task APairedVenueSyncsItsSaleAndHoldsEveryFileEncrypted()
    {
        var dataDir = Path.Combine(root, "venue");
        var (venue, runtime, _, saleId, sale) = await Synced(dataDir);

        var report = files["1-report.pdf"];
        var entry = sale.Entries.Values.Single(e => e.Representation.Version == Convert.ToHexStringLower(SHA256.HashData(report)));
        var stored = runtime.State!.ReadHeld(new(saleId, entry.Representation.RepresentationId, entry.Representation.Version, entry.Resource.Context))!;
        var read = new List<byte>();
        await foreach (var piece in runtime.Bytes!.ReadAsync(stored, 0, report.Length)) read.AddRange(piece);
        Assert.Equal(report, read);
        // One object per item, none holding its file's bytes in the clear.
        var objects = Directory.GetFiles(Path.Combine(dataDir, "venue", "objects"), "*.bin", SearchOption.AllDirectories).Select(File.ReadAllBytes).ToArray();
        Assert.Equal(files.Count, objects.Length);
        Assert.DoesNotContain(objects, o => files.Values.Any(f => o.AsSpan().IndexOf(f.AsSpan(200, 64)) >= 0));
        await runtime.StopAsync(default);
        runtime.Dispose();
        await venue.Stop();
    }

    [Fact]
    public async Task ThePairedVenueReportsItsHeartbeatAndEachLotsProgress()
    {
        var dataDir = Path.Combine(root, "venue");
        var (venue, runtime, venueId, saleId, _) = await Synced(dataDir);
        // A sale is served, and reported, once the venue's authority names it: here by a grant for it.
        (await Operator.PostAsJsonAsync("/operator/grants", new { venueId, saleId, memberId = 1, audiences = new[] { "vet" } })).EnsureSuccessStatusCode();
        var serverId = cloud.State.Read(data => data.Devices.Single(d => d.VenueId == venueId).ServerId);
        async Task<JsonElement> Kept() => (await Operator.GetFromJsonAsync<JsonElement>("/operator/telemetry?serverId=" + serverId))
            .EnumerateArray().Single().GetProperty("telemetry");
        var kept = await Kept();
        for (var wait = 0; wait < 90 && !kept.GetProperty("sales").TryGetProperty(saleId.ToString(), out _); wait++, kept = await Kept())
            await Task.Delay(500);
        await runtime.StopAsync(default);
        runtime.Dispose();
        await venue.Stop();

        // The heartbeat measures the store against its volume: the default ceiling or the whole drive.
        var beat = kept.GetProperty("heartbeats")[0].GetProperty("body");
        Assert.Equal(Math.Min(VenueStorageBudget.MaximumBytes(null)!.Value, new DriveInfo(dataDir).TotalSize), beat.GetProperty("capacityBytes").GetInt64());
        // Lot 1 holds a photo and a PDF (other), lot 2 a radiograph (xray); everything is held.
        var horses = kept.GetProperty("sales").GetProperty(saleId.ToString()).GetProperty("horses");
        string Counts(string lot, string bucket) => string.Join(",", horses.GetProperty(lot).GetProperty(bucket).EnumerateObject().Select(c => c.Value.GetInt32()));
        Assert.Equal(("2,2,0,0", "0,0,0,0", "1,1,0,0", "0,0,0,0"), (Counts("1", "other"), Counts("1", "xray"), Counts("2", "xray"), Counts("2", "other")));
    }
}
