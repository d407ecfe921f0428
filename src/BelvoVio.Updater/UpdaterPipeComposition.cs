/*
 * Registers the updater's pipe and heartbeat with the service collection. Compose turns the run's
 * role into a ChannelRole and builds UpdaterChannelOperations and UpdaterHeartbeat as singletons
 * that share one UpdaterStatusSource and one AppStartCounter. The LocalChannelService serves those
 * operations as the pipe and is published through PublishedChannelFile in the data dir, and the
 * heartbeat also runs as a hosted service, so both start and stop with the host.
 */
using BelvoVio.LocalChannel;
using BelvoVio.Server.Installation;
using BelvoVio.Server.Stubs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelvoVio.Updater;

/// <summary>
/// The updater's own pipe and its heartbeat, composed beside its other services: the app-start
/// counter, the status source, the Updater pipe (LocalChannelService with the updater's operations,
/// published in &lt;data-dir&gt;/channel.json) and the heartbeat loop.
/// </summary>
public static class UpdaterPipeComposition
{
    public static void Compose(IServiceCollection services, UpdaterRunArguments run)
    {
        // Matched by member name, so ServerRole.Gateway becomes ChannelRole.Gateway; a role name
        // that ChannelRole lacks makes Enum.Parse throw when Compose runs.
        var role = Enum.Parse<ChannelRole>(run.Role.ToString());
        // The pipe's OS side: the Windows facilities on Windows, their stand-ins elsewhere.
        services.TryAddSingleton<IPeerIdentity>(_ => OperatingSystem.IsWindows() ? new WindowsChannelHost.PeerIdentity() : new PeerCredentials());
        services.TryAddSingleton<IInstalledImageTrust, InstalledImageTrust>();

        services.AddSingleton(_ => new AppStartCounter(TimeProvider.System));
        services.AddSingleton<UpdaterStatusSource>();
        // Its token is the host's ApplicationStopping, or one that never cancels when no host
        // lifetime is registered.
        services.AddSingleton(services => new UpdaterChannelOperations(role, services.GetRequiredService<IPeerIdentity>(),
            services.GetRequiredService<IInstalledImageTrust>(), services.GetRequiredService<UpdaterStatusSource>(),
            services.GetRequiredService<AppStartCounter>(), services.GetRequiredService<UpdateChecks>(), services.GetRequiredService<AppInventoryFeed>(),
            services.GetService<IHostApplicationLifetime>()?.ApplicationStopping ?? CancellationToken.None, services.GetRequiredService<ILogger<UpdaterChannelOperations>>()));
        services.AddHostedService(services => new LocalChannelService(role, LocalInstallation.Id(run.RoleDataDir), Guid.Empty,
            services.GetRequiredService<UpdaterChannelOperations>(), services.GetRequiredService<IPeerIdentity>(),
            services.GetRequiredService<IInstalledImageTrust>(), new PublishedChannelFile(run.DataDir),
            new DeferredClosedTrace(new ClosedTokenLog(day => Path.Combine(run.DataDir, "logs", $"channel-{day:yyyyMMdd}.log"), maxLines: 10_000), maxHeld: 256),
            services.GetRequiredService<ILogger<LocalChannelService>>(), PipeKind.Updater));
        // The role credential is read through a delegate, so each call reads the role data dir
        // again instead of once at composition.
        services.AddSingleton(services => new UpdaterHeartbeat(run.DataDir, new KeyFileProtector(run.DataDir),
            () => RoleCredential.Read(run.RoleDataDir, role), services.GetRequiredService<UpdaterStatusSource>(),
            services.GetRequiredService<AppStartCounter>(), services.GetRequiredService<IEnginePlatform>(),
            services.GetRequiredService<ICommandLedger>(), services.GetRequiredService<ILogger<UpdaterHeartbeat>>()));
        // Resolves the singleton instead of registering the type again, so the hosted loop is the
        // same heartbeat instance other services receive.
        services.AddHostedService(services => services.GetRequiredService<UpdaterHeartbeat>());
    }
}
