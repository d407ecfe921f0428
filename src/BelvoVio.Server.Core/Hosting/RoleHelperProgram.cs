using System.Text.Json;
using BelvoVio.LocalChannel;
using BelvoVio.Server.Core.Logging;
using BelvoVio.Server.Stubs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BelvoVio.Server.Core.Hosting;

/// <summary>
/// The role helper's start, a mode of the server program: helper --role venue|gateway --data-dir
/// &lt;the role's data dir&gt; --app-pid &lt;pid&gt; --attempt &lt;guid&gt;. Started elevated by the App,
/// it serves the Helper pipe of the App's attempt for that one App process, relays the App's
/// bindPair to the role's Control pipe as the administrator's authorizePair, and ends when the App
/// exits (or on Ctrl+C or SIGTERM).
/// </summary>
public static class RoleHelperProgram
{
    public static async Task<int> Run(string[] args)
    {
        (ChannelRole Role, string DataDir, uint AppId, Guid Attempt) run;
        try
        {
            run = Parse(args);
        }
        catch (Exception e) when (e is ArgumentException or FormatException or OverflowException)
        {
            await Console.Error.WriteLineAsync(e is ArgumentException ? e.Message : Usage);
            return 2;
        }

        var logger = ServiceLogging.Create(Path.Combine(run.DataDir, "logs"), "helper", "BelvoVioRoleHelper", new SecretRedactor());
        var builder = ServiceHost.CreateBuilder("BelvoVioRoleHelper");
        ServiceHost.UseLogger(builder, logger, setGlobalLogger: true);
        IPeerIdentity peers = OperatingSystem.IsWindows() ? new WindowsChannelHost.PeerIdentity() : new PeerCredentials();
        ProcessFacts app;
        try
        {
            app = peers.Process(run.AppId);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            await Console.Error.WriteLineAsync("--app-pid names no running process.");
            return 2;
        }
        var trace = new DeferredClosedTrace(new ClosedTokenLog(
            day => Path.Combine(run.DataDir, "logs", $"helper-channel-{day:yyyyMMdd}.log"), maxLines: 10_000), maxHeld: 256);
        builder.Services.AddHostedService(services => Compose(run.Role, run.DataDir, app, run.Attempt, peers, new InstalledImageTrust(),
            trace, services.GetRequiredService<ILogger<LocalChannelService>>()));

        using var host = builder.Build();
        await host.StartAsync();
        var stopping = host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
        // The helper lives as long as its App: the same process, still running.
        while (!stopping.IsCancellationRequested && Alive(peers, app))
            await Task.Delay(TimeSpan.FromSeconds(1), stopping).ContinueWith(_ => { });
        logger.Information("Role helper for App process {App} ending", app.Id);
        await host.StopAsync();
        return 0;
    }

    private const string Usage = "Usage: helper --role venue|gateway --data-dir <absolute path> --app-pid <pid> --attempt <guid>";

    /// <summary>The helper's channel for one App process and attempt, in front of the role found in
    /// its data dir: its published Control pipe and installation id, its committed context.</summary>
    internal static LocalChannelService Compose(ChannelRole role, string dataDir, ProcessFacts app, Guid attempt,
        IPeerIdentity peers, IInstalledImageTrust trust, DeferredClosedTrace trace, ILogger<LocalChannelService> logger)
    {
        var published = new PublishedChannelFile(dataDir);
        var serviceTrust = new InstalledImageTrust();
        var command = ServiceCommand(role, dataDir);
        var setup = new HelperSetupOperations(role, command, () => published.Read(PipeKind.Control), serviceTrust, trace);
        var pairing = new HelperPairingOperations(role, command, app, () => CommittedContext(dataDir),
            () => published.Read(PipeKind.Control), setup, serviceTrust, trace);
        return new LocalChannelService(role, published.Read(PipeKind.Control).InstallationId, app, attempt, pairing, peers, trust, trace, logger);
    }

    // The role's command line as its service runs it: this program's image, its role and data dir.
    private static string ServiceCommand(ChannelRole role, string dataDir) =>
        ServiceCommandPath.Quote(Environment.ProcessPath!) + " --role " + role.ToString().ToLowerInvariant() + " --data-dir " + ServiceCommandPath.Quote(dataDir);

    // The context revision the role committed (channel-state.json), empty before its first setContext.
    private static Guid CommittedContext(string dataDir)
    {
        var path = Path.Combine(dataDir, "channel-state.json");
        return File.Exists(path) ? JsonSerializer.Deserialize(File.ReadAllBytes(path), RoleChannelJson.Default.RoleChannelState)!.ContextRevision : Guid.Empty;
    }

    private static bool Alive(IPeerIdentity peers, ProcessFacts app)
    {
        try
        {
            var now = peers.Process(app.Id);
            return now.Alive && now.CreationTime == app.CreationTime;
        }
        catch (Exception failure) when (failure is not OutOfMemoryException) { return false; }
    }

    private static (ChannelRole, string, uint, Guid) Parse(string[] args)
    {
        if (args.Length != 8)
            throw new ArgumentException(Usage);
        var named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i += 2)
            if (!named.TryAdd(args[i], args[i + 1]))
                throw new ArgumentException(Usage);
        if (!named.TryGetValue("--role", out var role) || !named.TryGetValue("--data-dir", out var dataDir)
            || !named.TryGetValue("--app-pid", out var app) || !named.TryGetValue("--attempt", out var attempt))
            throw new ArgumentException(Usage);
        var channelRole = role.ToLowerInvariant() switch
        {
            "venue" => ChannelRole.Venue,
            "gateway" => ChannelRole.Gateway,
            _ => throw new ArgumentException("--role must be gateway or venue.")
        };
        var attemptId = Guid.Parse(attempt);
        if (attemptId == Guid.Empty)
            throw new ArgumentException(Usage);
        return (channelRole, ServiceCommandPath.Validate(dataDir), uint.Parse(app, System.Globalization.CultureInfo.InvariantCulture), attemptId);
    }
}
