/*
 * Starts the updater: it parses the arguments, and if they are invalid it writes the usage message
 * to stderr and returns 2. Otherwise it creates the data dir, sets up logging under its logs
 * folder, composes the services and runs the host until it stops, then returns 0.
 */
using BelvoVio.Server.Core.Hosting;
using BelvoVio.Server.Core.Logging;
using BelvoVio.Server.Installation;
using Microsoft.Extensions.Hosting;

namespace BelvoVio.Updater;

/// <summary>
/// The updater service's start: --data-dir &lt;absolute path&gt; --role venue|gateway --role-data-dir
/// &lt;absolute path&gt;. Runs its composed services until the service is stopped, Ctrl+C or SIGTERM.
/// </summary>
public static class UpdaterProgram
{
    public static async Task<int> Main(string[] args)
    {
        UpdaterRunArguments run;
        try
        {
            run = UpdaterRunArguments.Parse(args);
        }
        catch (ArgumentException e)
        {
            await Console.Error.WriteLineAsync(e.Message);
            return 2;
        }

        var dataDir = run.DataDir;
        // Created before the logger, which is given a logs folder under it.
        Directory.CreateDirectory(dataDir);
        var serviceName = RoleInstallPolicy.UpdaterServiceName;
        // Console output only when not running as a Windows service, which has no console to write
        // to.
        var logger = ServiceLogging.Create(Path.Combine(dataDir, "logs"), "updater", serviceName,
            new SecretRedactor(),
            console: !Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService());
        var builder = ServiceHost.CreateBuilder(serviceName);
        ServiceHost.UseLogger(builder, logger, setGlobalLogger: true);
        UpdaterComposition.Compose(builder.Services, run);

        var host = builder.Build();
        logger.Information("{Service} starting: data dir {DataDir}, role {Role} with data dir {RoleDataDir}", serviceName, dataDir,
            run.Role.ToString().ToLowerInvariant(), run.RoleDataDir);
        await host.RunAsync();
        return 0;
    }
}
