using BelvoVio.Server.Installation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BelvoVio.Updater;

/// <summary>
/// The updater's services, one registration a line: the boot clock, cloud time from the update
/// feed, the compiled trust keys and the command verifier, the ledger and its dispatcher, the update
/// lease, the role's Control pipe, the engine and app updates, the coordinator for the role's
/// installation, the feed with its download cache and the updater's own slots, and the loops that run them.
/// </summary>
public static class UpdaterComposition
{
    public static void Compose(IServiceCollection services, UpdaterRunArguments run)
    {
        services.AddSingleton(run);
        services.AddSingleton<IBootClock>(_ => OperatingSystem.IsWindows() ? new WindowsBootClock() : new LinuxBootClock());
        services.AddSingleton(services => new DownloadsOrigin(services.GetRequiredService<IBootClock>()));
        services.AddSingleton<IUpdaterCloudTime>(services => services.GetRequiredService<DownloadsOrigin>());
        services.AddSingleton(_ => UpdaterTrustKeys.CreateDocuments());
        services.AddSingleton<CommandVerifier>();
        services.AddSingleton<ICommandLedger>(_ => new CommandLedgerFile(run.DataDir));
        services.AddSingleton(services => new CommandDispatcher(services.GetRequiredService<ICommandLedger>(),
            services.GetRequiredService<IBootClock>(), services.GetRequiredService<IUpdaterCloudTime>(), LocalInstallation.Id(run.RoleDataDir)));
        services.AddSingleton<IUpdateTransaction>(_ => new UpdateTransaction());
        services.AddSingleton<IRoleUpdateControl>(_ => new RoleUpdateControl(run.Role, run.RoleDataDir));
        services.AddSingleton(services => new EngineUpdates(services.GetRequiredService<IEnginePlatform>(), services.GetRequiredService<IBootClock>(),
            services.GetRequiredService<IUpdaterCloudTime>(), services.GetService<IUpdaterApiProbe>(), services.GetRequiredService<IRoleUpdateControl>()));
        services.AddSingleton(services => new AppSlotManager(services.GetRequiredService<IAppSlotPlatform>(), services.GetRequiredService<ICommandLedger>()));
        services.AddSingleton(services => new UpdateCoordinator(services.GetRequiredService<IUpdateTransaction>(),
            services.GetRequiredService<IRoleUpdateControl>(), services.GetRequiredService<CommandVerifier>(),
            services.GetRequiredService<CommandDispatcher>(), services.GetRequiredService<ICommandLedger>(), services.GetRequiredService<IBootClock>(),
            services.GetRequiredService<IUpdaterCloudTime>(), services.GetRequiredService<EngineUpdates>(),
            services.GetRequiredService<AppSlotManager>(), LocalInstallation.Id(run.RoleDataDir)));
        services.AddHostedService<CommandPullService>();
        services.AddSingleton(services => new AppInventoryFeed(services.GetRequiredService<DownloadsOrigin>(), services.GetRequiredService<SignedDocuments>()));
        services.AddSingleton(services => new UpdateCache(run.DataDir, services.GetRequiredService<DownloadsOrigin>()));
        services.AddSingleton(services => new UpdateChecks(services.GetRequiredService<IBootClock>(),
            services.GetRequiredService<AppInventoryFeed>().ReadAsync, services.GetRequiredService<UpdateCache>()));
        services.AddSingleton(services => new UpdaterSlots(run.DataDir, services.GetRequiredService<DownloadsOrigin>(),
            new UpdaterServiceRecord(run.DataDir), AppContext.BaseDirectory));
        services.AddHostedService<UpdateFeedService>();
        UpdaterPipeComposition.Compose(services, run);
        // Until the engine and app slot platforms are composed, everything that needs them refuses.
        services.TryAddSingleton<IEnginePlatform, Uncomposed>();
        services.TryAddSingleton<IAppSlotPlatform, Uncomposed>();
    }

    private sealed class Uncomposed : IEnginePlatform, IAppSlotPlatform
    {
        private static UpdateRefused Refused => new("incompatible");
        public EngineState Read() => throw Refused;
        public void Commit(EngineState state) => throw Refused;
        public Task CaptureVerifiedPredecessorAsync(CancellationToken ct) => throw Refused;
        public Task StopAndWaitForExitAsync(CancellationToken ct) => throw Refused;
        public Task SwapAdmittedAsync(Server.Core.Security.VerifiedVenueRelease release, CancellationToken ct) => throw Refused;
        public Task StartAndVerifyAsync(CancellationToken ct) => throw Refused;
        public Task RestoreVerifiedPredecessorAsync(string version, string hash, CancellationToken ct) => throw Refused;
        public Task<EngineHealth> HealthAsync(CancellationToken ct) => throw Refused;
        public string CurrentHash => throw Refused;
        public bool HasProcesses(string version) => throw Refused;
        public void SetUsersExecute(string version, bool enabled) => throw Refused;
        public void DeleteVerifiedDirectory(string version, string inventorySha256) => throw Refused;
        public void PopulateNew(VerifiedAppInventory inventory) => throw Refused;
        public void Commit(AppSlots state) => throw Refused;
    }
}
