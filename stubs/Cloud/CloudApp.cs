// Part of the cloud stand-in (see Program.cs): the web app: Kestrel on 127.0.0.1 over HTTPS and every route group.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Https;

namespace BelvoVio.Cloud;

internal static class CloudApp
{
    internal const string DefaultUrl = "https://127.0.0.1:8443";

    internal static string DefaultStateDirectory =>
        Environment.GetEnvironmentVariable("BELVOVIO_CLOUD_STATE") is { Length: > 0 } configured
            ? configured
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".belvovio-cloud");

    internal static WebApplication Build(string stateDirectory, string url, string? salesDirectory = null, string? releasesDirectory = null)
    {
        var ca = CloudCa.Open(stateDirectory);
        var state = new CloudState(stateDirectory);
        var uri = new Uri(url);
        if (uri.Scheme != "https" || !IPAddress.TryParse(uri.Host, out var address) || !IPAddress.IsLoopback(address))
            throw new ArgumentException("The stand-in listens on https://127.0.0.1:<port> only.");

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(address, uri.Port,
            listen => listen.UseHttps(new HttpsConnectionAdapterOptions { ServerCertificate = ca.IssueServer() })));
        // The storage origin: the desired state's download origins name no port.
        if (uri.Port != SyncRoutes.StoragePort)
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(address, SyncRoutes.StoragePort,
                listen => listen.UseHttps(new HttpsConnectionAdapterOptions { ServerCertificate = ca.IssueServer() })));
        builder.Services.AddSingleton(ca);
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            await next();
        });
        PairingRoutes.Map(app, state);
        var catalog = SyncRoutes.Map(app, state, stateDirectory, salesDirectory ?? Path.Combine(stateDirectory, "sales"));
        VenueAuthorityRoutes.Map(app, state, ca, stateDirectory, catalog.Assigned);
        TelemetryRoutes.Map(app, state, stateDirectory, catalog.Lots);
        var gateways = DeviceCommandRoutes.Map(app, state, stateDirectory);
        ReleaseRoutes.Map(app, stateDirectory, releasesDirectory ?? Path.Combine(stateDirectory, "releases"));
        UpdaterHeartbeatRoutes.Map(app, state, stateDirectory, gateways);
        return app;
    }
}
