using System.Net.Http.Json;
using System.Security.Cryptography;
using BelvoVio.Cloud;
using BelvoVio.Server.Installation;
using BelvoVio.Venue.Runtime;
using BelvoVio.Venue.Sync;

namespace BelvoVio.Tests.Cloud;

[Collection("cloud")]
public sealed class SaleSyncTests(CloudFixture cloud)
{
    sealed class Credential(string value) : ISyncDeviceCredential
    {
        public string ReadCurrent(SyncScope scope) => value;
    }

    [Fact]
    public async Task ASaleFolderReadsAsDesiredStateManifestChangesAndVerifiedDownloads()
    {
        var device = new Device { ServerId = Guid.NewGuid(), VenueId = Guid.NewGuid(), PairingId = Guid.NewGuid(), CredentialRevision = Guid.NewGuid() };
        device.Credential = $"tvv_{device.ServerId:N}." + PairingRoutes.Base64Url(RandomNumberGenerator.GetBytes(32));
        cloud.State.Change(data => { data.Devices.Add(device); return 0; });
        var folder = Directory.CreateDirectory(Path.Combine(cloud.StateDirectory, "sales", "7")).FullName;
        byte[] dicom = [.. new byte[128], .. "DICM"u8, 2, 0, 0, 0];
        File.WriteAllBytes(Path.Combine(folder, "12-front.jpg"), [0xFF, 0xD8, 0xFF, 0xE0, 1, 2]);
        File.WriteAllBytes(Path.Combine(folder, "12-report.pdf"), "%PDF-1.7 a"u8.ToArray());
        File.WriteAllBytes(Path.Combine(folder, "14-hock.dcm"), dicom);
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "not media");
        using (var operatorClient = new HttpClient())
            (await operatorClient.PutAsJsonAsync(ChannelIdentity.Compiled.ApiOrigin + "/operator/sales/7", new { venueId = device.VenueId })).EnsureSuccessStatusCode();

        using var api = new VenueDeviceApi(() => device.Credential, new VenueCloudClock());
        var poller = new VenueDesiredStatePoller(new VenueDesiredStateClient(api), device.VenueId, device.ServerId,
            device.CredentialRevision, ChannelIdentity.Compiled.Issuer, () => DateTimeOffset.UtcNow);
        await poller.StepAsync(default);
        var revision = poller.Last!.Revision;
        Assert.Equal(TimeSpan.FromSeconds(30), await poller.StepAsync(default)); // revalidated by 304
        Assert.Equal((VenueDesiredPhase.Current, revision), (poller.Phase, poller.Last.Revision));
        var plan = poller.CurrentPlan()!;
        var scope = Assert.Single(plan.Sync);
        Assert.Equal((7, 4), (scope.SaleId, plan.DownloadLanes));
        Assert.NotNull(plan.FastAuthority);

        using var transport = new HttpSyncTransport(new Uri(ChannelIdentity.Compiled.ApiOrigin),
            plan.DownloadOrigins.Select(o => new Uri(o)), new Credential(device.Credential), TimeProvider.System);
        var page = Assert.IsType<SyncFeedPage>(await transport.ManifestAsync(scope, null, default));
        var manifest = SyncWire.Manifest(page.Body);
        Assert.Equal((scope.AssignmentRevision, 4), (manifest.Binding.AssignmentRevision, manifest.Binding.V));
        Assert.Equal(["approved-pdf:12", "study-image:12", "xray-htj2k:14"],
            manifest.Entries.Select(e => $"{e.Resource.Kind}:{e.LotId}").Order(StringComparer.Ordinal));
        var checkpoint = Assert.Single(page.CheckpointHeaders);

        var scan = manifest.Entries.Single(e => e.Resource.Kind == "xray-htj2k").Representation;
        var authorization = SyncWire.Authorization(await transport.AuthorizeAsync(scope, scan.RepresentationId, scan.Version, default));
        using var bytes = new MemoryStream();
        await using (var download = await transport.OpenAsync(authorization, default)) await download.CopyToAsync(bytes);
        Assert.Equal(dicom, bytes.ToArray());
        Assert.Equal(scan.Version, Convert.ToHexStringLower(SHA256.HashData(bytes.ToArray())));
        var batch = await transport.AuthorizeBatchAsync(scope, [(scan.RepresentationId, scan.Version), (Guid.NewGuid(), scan.Version)], default);
        Assert.Equal([true, false], batch.Select(a => a is not null));

        var pdf = manifest.Entries.Single(e => e.Resource.Kind == "approved-pdf").Representation;
        File.WriteAllBytes(Path.Combine(folder, "12-report.pdf"), "%PDF-1.7 changed"u8.ToArray());
        File.WriteAllBytes(Path.Combine(folder, "15-side.jpg"), [0xFF, 0xD8, 0xFF, 0xE0, 3]);
        File.Delete(Path.Combine(folder, "14-hock.dcm"));
        var changes = SyncWire.Changes(Assert.IsType<SyncFeedPage>(await transport.ChangesAsync(scope, checkpoint, default)).Body);
        Assert.Equal(["remove", "upsert", "upsert"], changes.Changes.Select(c => c.Kind).Order(StringComparer.Ordinal));
        Assert.Equal(scan.RepresentationId, changes.Changes.Single(c => c.Kind == "remove").RepresentationId);
        Assert.NotEqual(pdf.Version, changes.Changes.Single(c => c.Entry?.Representation.RepresentationId == pdf.RepresentationId).Entry!.Representation.Version);
        Assert.Contains(changes.Changes, c => c.Entry is { LotId: 15, Resource.Kind: "study-image" });
        Assert.Equal(changes.Binding.HighWatermark, changes.CompleteThrough);
        // A removed file is no longer served.
        await Assert.ThrowsAsync<SyncRefusedException>(async () => await transport.OpenAsync(authorization, default));
    }
}
