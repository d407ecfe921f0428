using BelvoVio.Server.Installation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace BelvoVio.Updater;

/// <summary>
/// The updater's services, one registration a line: the boot clock, cloud time from the update
/// feed, the compiled trust keys and the command verifier, the ledger and its dispatcher, the update
/// lease, the role's Control pipe, the engine and app updates, the coordinator for the role's
/// installation, the feed with its download cache and the updater's own slots, and the loops that run them.
/// </summary>
public static class UpdaterComposition
{
    /// <summary>
    /// The generic host starts hosted services in registration order: boot recovery, command pull,
    /// update feed, the Updater pipe and heartbeat, then engine probation.
    /// </summary>
    public static void Compose(IServiceCollection services, UpdaterRunArguments run)
    {
        services.AddSingleton(run);
        services.AddSingleton<IBootClock>(_ => OperatingSystem.IsWindows() ? new WindowsBootClock() : new LinuxBootClock());
        services.AddSingleton(services => new DownloadsOrigin(services.GetRequiredService<IBootClock>()));
        // One DownloadsOrigin instance serves both as itself and as the cloud time source.
        services.AddSingleton<IUpdaterCloudTime>(services => services.GetRequiredService<DownloadsOrigin>());
        services.AddSingleton(_ => UpdaterTrustKeys.CreateDocuments());
        services.AddSingleton<CommandVerifier>();
        services.AddSingleton<ICommandLedger>(_ => new CommandLedgerFile(run.DataDir));
        // The installation id comes from the role's data dir, not the updater's own DataDir. The
        // coordinator at 491 reads it the same way.
        services.AddSingleton(services => new CommandDispatcher(services.GetRequiredService<ICommandLedger>(),
            services.GetRequiredService<IBootClock>(), services.GetRequiredService<IUpdaterCloudTime>(), LocalInstallation.Id(run.RoleDataDir)));
        // AppSlotFolders is resolved on each appPresent call rather than at construction.
        services.AddSingleton<IUpdateTransaction>(services => new UpdateTransaction(appPresent: () => services.GetRequiredService<AppSlotFolders>().AppPresent));
        services.AddSingleton<IRoleUpdateControl>(_ => new RoleUpdateControl(run.Role, run.RoleDataDir));
        // IUpdaterApiProbe is fetched as optional, but the registration at 500 means it is always
        // present here.
        services.AddSingleton(services => new EngineUpdates(services.GetRequiredService<IEnginePlatform>(), services.GetRequiredService<IBootClock>(),
            services.GetRequiredService<IUpdaterCloudTime>(), services.GetService<IUpdaterApiProbe>(), services.GetRequiredService<IRoleUpdateControl>()));
        services.AddSingleton(services => new AppSlotManager(services.GetRequiredService<IAppSlotPlatform>(), services.GetRequiredService<ICommandLedger>()));
        services.AddSingleton(services => new UpdateCoordinator(services.GetRequiredService<IUpdateTransaction>(),
            services.GetRequiredService<IRoleUpdateControl>(), services.GetRequiredService<CommandVerifier>(),
            services.GetRequiredService<CommandDispatcher>(), services.GetRequiredService<ICommandLedger>(), services.GetRequiredService<IBootClock>(),
            services.GetRequiredService<IUpdaterCloudTime>(), services.GetRequiredService<EngineUpdates>(),
            services.GetRequiredService<AppSlotManager>(), LocalInstallation.Id(run.RoleDataDir)));
        services.AddSingleton(_ => new EngineInstall(run.DataDir));
        services.AddSingleton(services => new RoleServiceControl(run.Role.ToString().ToLowerInvariant(), run.RoleDataDir,
            services.GetRequiredService<EngineInstall>().Current, services.GetRequiredService<ILogger<RoleServiceControl>>()));
        services.AddSingleton<IEnginePlatform, EnginePlatform>();
        services.AddSingleton<IUpdaterApiProbe, ApiOriginProbe>();
        // This needs UpdateCache, which is registered later. That works only because factories
        // resolve when first requested.
        services.AddSingleton(services => new AppSlotFolders(run.DataDir, services.GetRequiredService<UpdateCache>()));
        services.AddSingleton<IAppSlotPlatform>(services => services.GetRequiredService<AppSlotFolders>());
        services.AddSingleton<ReleasePlans>();
        // The legacy gateway install is looked up under the updater's DataDir.
        services.AddSingleton<ILegacyRetirementPort>(_ => new LegacyGatewayInstall(Path.Combine(run.DataDir, "legacy-gateway")));
        services.AddSingleton<UpdateApplyPath>();
        services.AddSingleton<IBootRecoveryPlatform>(services => new UpdaterBootRecovery(run.DataDir, services.GetRequiredService<EngineInstall>(),
            services.GetRequiredService<RoleServiceControl>(), services.GetRequiredService<IBootClock>()));
        services.AddHostedService<BootRecoveryService>();
        services.AddHostedService<CommandPullService>();
        services.AddSingleton(services => new AppInventoryFeed(services.GetRequiredService<DownloadsOrigin>(), services.GetRequiredService<SignedDocuments>()));
        services.AddSingleton(services => new UpdateCache(run.DataDir, services.GetRequiredService<DownloadsOrigin>()));
        services.AddSingleton(services => new UpdateChecks(services.GetRequiredService<IBootClock>(),
            services.GetRequiredService<AppInventoryFeed>().ReadAsync, services.GetRequiredService<UpdateCache>()));
        services.AddSingleton(services => new UpdaterSlots(run.DataDir, services.GetRequiredService<DownloadsOrigin>(),
            new UpdaterServiceRecord(run.DataDir), AppContext.BaseDirectory));
        services.AddHostedService<UpdateFeedService>();
        UpdaterPipeComposition.Compose(services, run);
        services.AddHostedService<EngineProbationService>();
    }
}
