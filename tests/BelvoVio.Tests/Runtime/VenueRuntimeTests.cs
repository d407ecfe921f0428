/*
 * Runs a whole VenueRuntime end to end. Synced puts the given files in a sale folder on the
 * fixture and assigns the sale to this venue. It pins the listener address, starts the venue and
 * the runtime, completes pairing, and polls until the runtime holds every file. Tests then read
 * bytes back through runtime.Bytes, request a range over the TLS listener with operator grants, or
 * read the cloud's telemetry. DisposeAsync stops the runtime before the venue and deletes the
 * temporary root.
 */
using System.Net;
using System.Net.Http.Headers;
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
public sealed class VenueRuntimeTests(CloudFixture cloud) : IAsyncLifetime
{
    private readonly string root = Directory.CreateTempSubdirectory("belvovio-runtime-").FullName;
    private readonly Guid venueId = Guid.NewGuid();
    /// <summary>
    /// A random id in 1000..999999 keeps this test's sale folder and assignment apart from other
    /// tests sharing the fixture state, barring a repeated draw.
    /// </summary>
    private readonly int saleId = Random.Shared.Next(1000, 1_000_000);
    private string DataDir => Path.Combine(root, "venue");
    private VenuePairingTests.Venue? venue;
    private VenueRuntime? runtime;

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        // The runtime is stopped before it is disposed and before the venue stops. Both fields
        // stay null if Synced never ran.
        if (runtime is not null) await runtime.StopAsync(default);
        runtime?.Dispose();
        if (venue is not null) await venue.Stop();
        Directory.Delete(root, recursive: true);
    }

    // The runtime of a venue paired once it runs, with its listener pinned to 127.0.0.1, once it holds the sale's files.
    private async Task<SyncState> Synced(Dictionary<string, byte[]> files)
    {
        // The sale folder under the fixture's state directory, named by sale id, is where the
        // cloud finds the files.
        var folder = Directory.CreateDirectory(Path.Combine(cloud.StateDirectory, "sales", saleId.ToString())).FullName;
        foreach (var (name, bytes) in files) File.WriteAllBytes(Path.Combine(folder, name), bytes);
        using (var http = new HttpClient())
            (await http.PutAsJsonAsync(ChannelIdentity.Compiled.ApiOrigin + $"/operator/sales/{saleId}", new { venueId })).EnsureSuccessStatusCode();
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(DataDir, "venue")).FullName, "listen-address"), "127.0.0.1\n");

        // The runtime waits for the enrollment, then starts from it.
        venue = await VenuePairingTests.Venue.Start(DataDir, venueId);
        // The runtime starts before pairing is confirmed, so it must pick up the enrollment after
        // it is already running.
        runtime = new VenueRuntime(venue.Pairing, DataDir, new KeyFileProtector(DataDir), NullLogger<VenueRuntime>.Instance);
        await runtime.StartAsync(default);
        var check = await venue.Bound("checkPair", new { pairingCode = await VenuePairingTests.Invite(venueId) });
        await venue.Bound("confirmPair", new { pairingId = check.GetProperty("status").GetProperty("pairingId").GetGuid() });
        SyncState? sale = null;
        // Polls every 100 ms, up to 600 times (about a minute), until the held count equals the
        // file count. A missing sale gives null, which never equals the count, so polling goes on.
        for (var wait = 0; wait < 600 && sale?.Held.Count != files.Count; wait++, await Task.Delay(100))
            sale = runtime.State?.Snapshot.Sales.GetValueOrDefault(saleId);
        // If the wait ran out, this fails and shows the count last seen.
        Assert.Equal(files.Count, sale?.Held.Count);
        return sale!;
    }

    [Fact]
    public async Task APairedVenueSyncsItsSaleAndHoldsEveryFileEncrypted()
    {
        var files = new Dictionary<string, byte[]>
        {
            ["1-front.jpg"] = [0xFF, 0xD8, 0xFF, 0xE0, .. RandomNumberGenerator.GetBytes(3000)],
            ["1-report.pdf"] = [.. "%PDF-1.7 "u8, .. RandomNumberGenerator.GetBytes(2000)],
            ["2-hock.dcm"] = [.. new byte[128], .. "DICM"u8, .. RandomNumberGenerator.GetBytes(1_500_000)],
        };
        var sale = await Synced(files);

        var report = files["1-report.pdf"];
        // The PDF's entry is found by its version, which must equal the lowercase hex SHA-256 of
        // the file's bytes.
        var entry = sale.Entries.Values.Single(e => e.Representation.Version == Convert.ToHexStringLower(SHA256.HashData(report)));
        var stored = runtime!.State!.ReadHeld(new(saleId, entry.Representation.RepresentationId, entry.Representation.Version, entry.Resource.Context))!;
        var read = new List<byte>();
        // Reads from offset 0 for the file's full length and joins the pieces in order.
        await foreach (var piece in runtime.Bytes!.ReadAsync(stored, 0, report.Length)) read.AddRange(piece);
        Assert.Equal(report, read);
        // One object per item, none holding its file's bytes in the clear.
        var objects = Directory.GetFiles(Path.Combine(DataDir, "venue", "objects"), "*.bin", SearchOption.AllDirectories).Select(File.ReadAllBytes).ToArray();
        Assert.Equal(files.Count, objects.Length);
        // Searches each object for a 64-byte slice at offset 200 of every file. All three files
        // are longer than 264 bytes (3004, 2009 and 1,500,132), so each slice exists.
        Assert.DoesNotContain(objects, o => files.Values.Any(f => o.AsSpan().IndexOf(f.AsSpan(200, 64)) >= 0));
    }

    [Fact]
    public async Task AGrantedMemberReadsARangeOverTheRuntimesListenerUntilTheCloudRevokesItsSession()
    {
        byte[] image = [0xFF, 0xD8, 0xFF, 0xE0, .. RandomNumberGenerator.GetBytes(200_000)];
        var item = (await Synced(new() { ["1-front.jpg"] = image })).Entries.Values.Single();
        using var cloudApi = new HttpClient { BaseAddress = new Uri(ChannelIdentity.Compiled.ApiOrigin) };
        async Task<JsonElement> Post(string path, object body) =>
            await (await cloudApi.PostAsJsonAsync(path, body)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>();
        // Each call issues a new grant for member 1 with the vet audience on this venue's sale.
        Task<JsonElement> Grant() => Post("/operator/grants", new { venueId, saleId, memberId = 1, audiences = new[] { "vet" } });

        // The served certificate must name the server and chain to the stand-in's CA, which this machine trusts.
        var serverId = cloud.State.Read(data => data.Devices.Single(d => d.VenueId == venueId).ServerId);
        using var client = new HttpClient();
        async Task<HttpResponseMessage?> Read(JsonElement grant)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"https://127.0.0.1:{VenueTlsListener.TablePort}/sales/{saleId}/" +
                $"{item.Resource.Context}/{item.Representation.RepresentationId}/{item.Representation.Version}");
            request.Headers.Host = VenueCertificateMaterial.ExpectedName(serverId);
            request.Headers.Authorization = new("Bearer", grant.GetProperty("grant").GetString());
            request.Headers.Range = new RangeHeaderValue(1000, 1999);
            // A refused or failed connection, as before the listener is up, becomes null instead
            // of an exception.
            try { return await client.SendAsync(request); }
            catch (HttpRequestException) { return null; }
        }
        // Until the listener has its certificate and the authority has seen the grant's sale, then again until refused.
        async Task<HttpResponseMessage?> Until(JsonElement grant, HttpStatusCode status)
        {
            // Up to 301 attempts, 100 ms apart. The last answer is returned even if it never
            // reached the wanted status, so the caller's assertion shows what came back; earlier
            // answers are disposed.
            for (var wait = 0; ; wait++, await Task.Delay(100))
            {
                var answer = await Read(grant);
                if (answer?.StatusCode == status || wait == 300) return answer;
                answer?.Dispose();
            }
        }

        var granted = await Grant();
        using (var admitted = await Until(granted, HttpStatusCode.PartialContent))
        {
            Assert.Equal(HttpStatusCode.PartialContent, admitted?.StatusCode);
            // The range 1000-1999 is inclusive: 1000 bytes, matching image[1000..2000], out of
            // 200,004.
            Assert.Equal($"bytes 1000-1999/{image.Length}", admitted!.Content.Headers.ContentRange!.ToString());
            Assert.Equal(image[1000..2000], await admitted.Content.ReadAsByteArrayAsync());
        }

        // The revoked session is refused from the authority read after the revocation.
        await Post("/operator/authority/revoke-session", new { sid = granted.GetProperty("sid").GetGuid() });
        using (var revoked = await Until(granted, HttpStatusCode.Forbidden)) Assert.Equal(HttpStatusCode.Forbidden, revoked?.StatusCode);
        // A grant under the cloud's replacement key waits for the venue's next key fetch.
        await Post("/operator/authority/revoke-kid", new { kid = granted.GetProperty("kid").GetString() });
        // A single read with no retry, so the answer is the one given right after the key
        // revocation.
        using (var unknownKey = await Read(await Grant())) Assert.Equal(HttpStatusCode.ServiceUnavailable, unknownKey?.StatusCode);
    }

    [Fact]
    public async Task ThePairedVenueReportsItsHeartbeatAndEachLotsProgress()
    {
        await Synced(new()
        {
            ["1-front.jpg"] = [0xFF, 0xD8, 0xFF, 0xE0, .. RandomNumberGenerator.GetBytes(3000)],
            ["1-report.pdf"] = [.. "%PDF-1.7 "u8, .. RandomNumberGenerator.GetBytes(2000)],
            ["2-hock.dcm"] = [.. new byte[128], .. "DICM"u8, .. RandomNumberGenerator.GetBytes(5000)],
        });
        using var cloudApi = new HttpClient { BaseAddress = new Uri(ChannelIdentity.Compiled.ApiOrigin) };
        var serverId = cloud.State.Read(data => data.Devices.Single(d => d.VenueId == venueId).ServerId);
        async Task<JsonElement> Kept() => (await cloudApi.GetFromJsonAsync<JsonElement>("/operator/telemetry?serverId=" + serverId))
            .EnumerateArray().Single().GetProperty("telemetry");
        var kept = await Kept();
        // Polls up to 90 times, 500 ms apart (about 45 seconds), until the kept telemetry lists
        // this sale.
        for (var wait = 0; wait < 90 && !kept.GetProperty("sales").TryGetProperty(saleId.ToString(), out _); wait++, kept = await Kept())
            await Task.Delay(500);

        // The heartbeat measures the store against its volume: the default ceiling or the whole drive.
        var beat = kept.GetProperty("heartbeats")[0].GetProperty("body");
        Assert.Equal(Math.Min(VenueStorageBudget.MaximumBytes(null)!.Value, new DriveInfo(DataDir).TotalSize), beat.GetProperty("capacityBytes").GetInt64());
        // Lot 1 holds a photo and a PDF (other), lot 2 a radiograph (xray); everything is held.
        var horses = kept.GetProperty("sales").GetProperty(saleId.ToString()).GetProperty("horses");
        // Joins the bucket's property values in document order, giving for example "2,2,0,0".
        string Counts(string lot, string bucket) => string.Join(",", horses.GetProperty(lot).GetProperty(bucket).EnumerateObject().Select(c => c.Value.GetInt32()));
        Assert.Equal(("2,2,0,0", "0,0,0,0", "1,1,0,0", "0,0,0,0"), (Counts("1", "other"), Counts("1", "xray"), Counts("2", "xray"), Counts("2", "other")));
    }
}
