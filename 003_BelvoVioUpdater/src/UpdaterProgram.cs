using BelvoVio.Server.Core.Hosting;
using BelvoVio.Server.Core.Logging;
using BelvoVio.Server.Installation;
using Microsoft.Extensions.Hosting;

namespace BelvoVio.Updater;

/// <summary>
/// The updater service's start: --data-dir &lt;absolute path&gt;. Runs until the service is stopped,
/// Ctrl+C or SIGTERM.
/// </summary>
public static class UpdaterProgram
{
    public static async Task<int> Main(string[] args)
    {
        string dataDir;
        try
        {
            dataDir = ParseDataDir(args);
        }
        catch (ArgumentException e)
        {
            await Console.Error.WriteLineAsync(e.Message);
            return 2;
        }

        Directory.CreateDirectory(dataDir);
        var serviceName = RoleInstallPolicy.UpdaterServiceName;
        var logger = ServiceLogging.Create(Path.Combine(dataDir, "logs"), "updater", serviceName,
            new SecretRedactor(),
            console: !Microsoft.Extensions.Hosting.WindowsServices.WindowsServiceHelpers.IsWindowsService());
        var builder = ServiceHost.CreateBuilder(serviceName);
        ServiceHost.UseLogger(builder, logger, setGlobalLogger: true);

        var host = builder.Build();
        logger.Information("{Service} starting: data dir {DataDir}", serviceName, dataDir);
        await host.RunAsync();
        return 0;
    }

    /// <summary>Takes exactly "--data-dir &lt;path&gt;" or "--data-dir=&lt;path&gt;" with an absolute path.</summary>
    public static string ParseDataDir(string[] args)
    {
        var parts = args.Length == 1 ? args[0].Split('=', 2) : args;
        if (parts.Length != 2 || !parts[0].Equals("--data-dir", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Usage: --data-dir <absolute path>");
        return ServiceCommandPath.Validate(parts[1]);
    }
}
