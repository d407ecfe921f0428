using BelvoVio.LocalChannel;
using BelvoVio.Server.Core.Logging;
using BelvoVio.Server.Installation;
using BelvoVio.Server.Stubs;
using BelvoVio.Venue.Runtime;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace BelvoVio.Server.Core.Hosting;

/// <summary>
/// The server service's start: --role venue|gateway --data-dir &lt;absolute path&gt;. Runs the role until
/// the service is stopped, Ctrl+C or SIGTERM.
/// </summary>
public static class ServerProgram
{
    public static async Task<int> Main(string[] args)
    {
        // The role helper is a mode of this program (RoleHelperProgram).
        if (args.Length > 0 && args[0] == "helper")
            return await RoleHelperProgram.Run(args[1..]);
        ServerRunArguments run;
        try
        {
            run = ServerRunArguments.Parse(args);
            if (run.DataDir is null) throw new ArgumentException("--data-dir is required.");
        }
        catch (ArgumentException e)
        {
            await Console.Error.WriteLineAsync(e.Message);
            return 2;
        }

        Directory.CreateDirectory(run.DataDir);
        var serviceName = ServiceName(run.Role);
        var redactor = new SecretRedactor();
        var logger = ServiceLogging.Create(Path.Combine(run.DataDir, "logs"),
            run.Role.ToString().ToLowerInvariant(), serviceName, redactor,
            console: !Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService());
        var builder = ServiceHost.CreateBuilder(serviceName);
        ServiceHost.UseLogger(builder, logger, setGlobalLogger: true);

        // The role's local channel: its operations and its installation id, served on the App and
        // Control pipes; refusals go to the channel's closed-token trace under <data-dir>/logs.
        var channelRole = Enum.Parse<ChannelRole>(run.Role.ToString());
        var installationId = LocalInstallation.Id(run.DataDir);
        var channelTrace = new DeferredClosedTrace(new ClosedTokenLog(
            day => Path.Combine(run.DataDir, "logs", $"channel-{day:yyyyMMdd}.log"), maxLines: 10_000), maxHeld: 256);
        var protector = new KeyFileProtector(run.DataDir);
        var roleOperations = new RoleChannelOperations(channelRole, run.DataDir, protector);
        // The venue role pairs on its App pipe, in front of its own operations; the host disposes the pairing on stop.
        // Once enrolled, its runtime syncs the venue's sales into the encrypted store.
        if (channelRole == ChannelRole.Venue)
        {
            builder.Services.AddSingleton(_ => new VenuePairing(run.DataDir, installationId, roleOperations, protector, channelTrace, redactor));
            builder.Services.AddHostedService(services => new VenueRuntime(services.GetRequiredService<VenuePairing>(), run.DataDir,
                protector, services.GetRequiredService<ILogger<VenueRuntime>>()));
        }
        // The updater's operations on the Control pipe go in front of the role's; the signed device commands they relay
        // are fetched from the cloud with the role's credential (the venue's device credential, the gateway's token).
        var updateAuthority = new UpdateAuthorityRelay(TimeProvider.System);
        builder.Services.AddHostedService(services => new RoleDeviceCommands(() => DeviceCommandCredential(services.GetService<VenuePairing>(), roleOperations),
            updateAuthority, services.GetRequiredService<ILogger<RoleDeviceCommands>>()));
        builder.Services.AddHostedService(services => LocalChannel(services, run.DataDir, channelRole, installationId,
            new RoleUpdateOperations(services.GetService<VenuePairing>()?.Operations ?? roleOperations, updateAuthority),
            roleOperations.ContextRevision, channelTrace));

        var host = builder.Build();
        logger.Information("{Service} starting: role {Role}, data dir {DataDir}", serviceName,
            run.Role.ToString().ToLowerInvariant(), run.DataDir);
        await host.RunAsync();
        return 0;
    }

    // The channel's OS side: the Windows facilities on Windows, their stand-ins elsewhere.
    private static LocalChannelService LocalChannel(IServiceProvider services, string dataDir, ChannelRole role, Guid installationId,
        IChannelOperations operations, Guid committedContext, DeferredClosedTrace trace)
    {
        var logger = services.GetRequiredService<ILogger<LocalChannelService>>();
        return OperatingSystem.IsWindows()
            ? new LocalChannelService(role, installationId, committedContext, operations, new WindowsChannelHost.PeerIdentity(),
                new InstalledImageTrust(), new WindowsChannelHost.ParametersPublisher(role), trace, logger)
            : new LocalChannelService(role, installationId, committedContext, operations, new PeerCredentials(),
                new InstalledImageTrust(), new PublishedChannelFile(dataDir), trace, logger);
    }

    private static System.Net.Http.Headers.AuthenticationHeaderValue? DeviceCommandCredential(VenuePairing? pairing, RoleChannelOperations role)
    {
        if (pairing is null)
            return role.GatewayToken is { } token ? new("Gateway", token) : null;
        using var record = pairing.Read();
        return record is null ? null : new("VenueDevice", System.Text.Encoding.ASCII.GetString(record.Credential));
    }

    public static string ServiceName(ServerRole role) => RoleInstallPolicy.Service(role switch
    {
        ServerRole.Venue => InstallRole.VenueServer,
        ServerRole.Gateway => InstallRole.GatewayServer,
        _ => throw new ArgumentOutOfRangeException(nameof(role))
    }).Name;
}
