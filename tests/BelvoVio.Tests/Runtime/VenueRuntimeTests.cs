using System.Net.Http.Json;
using System.Security.Cryptography;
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

    public void Dispose() => Directory.Delete(root, recursive: true);

    [Fact]
    public async Task APairedVenueSyncsItsSaleAndHoldsEveryFileEncrypted()
    {
        var (venueId, saleId, dataDir) = (Guid.NewGuid(), Random.Shared.Next(1000, 1_000_000), Path.Combine(root, "venue"));
        var folder = Directory.CreateDirectory(Path.Combine(cloud.StateDirectory, "sales", saleId.ToString())).FullName;
        var files = new Dictionary<string, byte[]>
        {
            ["1-front.jpg"] = [0xFF, 0xD8, 0xFF, 0xE0, .. RandomNumberGenerator.GetBytes(3000)],
            ["1-report.pdf"] = [.. "%PDF-1.7 "u8, .. RandomNumberGenerator.GetBytes(2000)],
            ["2-hock.dcm"] = [.. new byte[128], .. "DICM"u8, .. RandomNumberGenerator.GetBytes(1_500_000)],
        };
        foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(folder, name), bytes);
        using (var http = new HttpClient())
            (await http.PutAsJsonAsync(ChannelIdentity.Compiled.ApiOrigin + $"/operator/sales/{saleId}", new { venueId })).EnsureSuccessStatusCode();

        // The runtime waits for the enrollment, then starts from it.
        var venue = await VenuePairingTests.Venue.Start(dataDir, venueId);
        using var runtime = new VenueRuntime(venue.Pairing, dataDir, new KeyFileProtector(dataDir), NullLogger<VenueRuntime>.Instance);
        await runtime.StartAsync(default);
        var check = await venue.Bound("checkPair", new { pairingCode = await VenuePairingTests.Invite(venueId) });
        await venue.Bound("confirmPair", new { pairingId = check.GetProperty("status").GetProperty("pairingId").GetGuid() });
        SyncState? sale = null;
        for (var wait = 0; wait < 600 && sale?.Held.Count != files.Count; wait++, await Task.Delay(100))
            sale = runtime.State?.Snapshot.Sales.GetValueOrDefault(saleId);
        Assert.Equal(files.Count, sale?.Held.Count);

        var report = files["1-report.pdf"];
        var entry = sale!.Entries.Values.Single(e => e.Representation.Version == Convert.ToHexStringLower(SHA256.HashData(report)));
        var stored = runtime.State!.ReadHeld(new(saleId, entry.Representation.RepresentationId, entry.Representation.Version, entry.Resource.Context))!;
        var read = new List<byte>();
        await foreach (var piece in runtime.Bytes!.ReadAsync(stored, 0, report.Length)) read.AddRange(piece);
        Assert.Equal(report, read);
        // One object per item, none holding its file's bytes in the clear.
        var objects = Directory.GetFiles(Path.Combine(dataDir, "venue", "objects"), "*.bin", SearchOption.AllDirectories).Select(File.ReadAllBytes).ToArray();
        Assert.Equal(files.Count, objects.Length);
        Assert.DoesNotContain(objects, o => files.Values.Any(f => o.AsSpan().IndexOf(f.AsSpan(200, 64)) >= 0));
        await runtime.StopAsync(default);
        await venue.Stop();
    }
}
