using System.Security.Cryptography;
using BelvoVio.Cloud;
using BelvoVio.Server.Installation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace BelvoVio.Tests;

/// <summary>
/// The cloud stand-in, started once for the tests that talk to the cloud, at the origin the server
/// was built pointed at, with the CA this machine trusts and a fresh state of its own.
/// </summary>
public sealed class CloudFixture : IAsyncLifetime
{
    private WebApplication? app;

    public string StateDirectory { get; } = Path.Combine(Path.GetTempPath(), "belvovio-cloud-" + Guid.NewGuid().ToString("N"));

    internal CloudState State => app!.Services.GetRequiredService<CloudState>();

    /// <summary>A device paired with the cloud, as the pairing routes would have issued it.</summary>
    internal Device Paired()
    {
        var device = new Device { ServerId = Guid.NewGuid(), VenueId = Guid.NewGuid(), PairingId = Guid.NewGuid(), ServerName = "venue-pc", CredentialRevision = Guid.NewGuid() };
        device.Credential = $"tvv_{device.ServerId:N}." + PairingRoutes.Base64Url(RandomNumberGenerator.GetBytes(32));
        State.Change(data => { data.Devices.Add(device); return 0; });
        return device;
    }

    public async Task InitializeAsync()
    {
        var origin = ChannelIdentity.Compiled.ApiOrigin;
        if (!origin.StartsWith("https://127.0.0.1:", StringComparison.Ordinal))
            throw new InvalidOperationException("Build the tests pointed at the cloud stand-in: -p:ApiOrigin=https://127.0.0.1:8443");
        Directory.CreateDirectory(StateDirectory);
        File.Copy(Path.Combine(CloudApp.DefaultStateDirectory, "ca.pfx"), Path.Combine(StateDirectory, "ca.pfx"));
        // The signing keys whose public halves the build compiled in.
        foreach (var key in new[] { SigningKeys.DeviceCommandFile, SigningKeys.AppInventoryFile, SigningKeys.ReleaseFile })
            File.Copy(Path.Combine(CloudApp.DefaultStateDirectory, key), Path.Combine(StateDirectory, key));
        app = CloudApp.Build(StateDirectory, origin);
        await app.StartAsync();
    }

    public async Task DisposeAsync()
    {
        if (app is not null) await app.DisposeAsync();
        Directory.Delete(StateDirectory, recursive: true);
    }
}

[CollectionDefinition("cloud")]
public sealed class CloudCollection : ICollectionFixture<CloudFixture>;
