using BelvoVio.Server.Core.Logging;
using BelvoVio.Server.Installation;
using Microsoft.Extensions.Hosting;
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

        var host = builder.Build();
        logger.Information("{Service} starting: role {Role}, data dir {DataDir}", serviceName,
            run.Role.ToString().ToLowerInvariant(), run.DataDir);
        await host.RunAsync();
        return 0;
    }

    public static string ServiceName(ServerRole role) => RoleInstallPolicy.Service(role switch
    {
        ServerRole.Venue => InstallRole.VenueServer,
        ServerRole.Gateway => InstallRole.GatewayServer,
        _ => throw new ArgumentOutOfRangeException(nameof(role))
    }).Name;
}
