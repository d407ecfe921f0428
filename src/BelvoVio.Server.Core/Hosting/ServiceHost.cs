/*
 * Builds a host that runs as a Windows service, with host defaults, configuration sources and
 * logging providers all removed, then attaches a Serilog logger.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace BelvoVio.Server.Core.Hosting;

public static class ServiceHost
{
    public static HostApplicationBuilder CreateBuilder(string serviceName)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            DisableDefaults = true,
            ContentRootPath = AppContext.BaseDirectory,
            ApplicationName = serviceName
        });
        builder.Configuration.Sources.Clear();
        builder.Services.AddWindowsService(options => options.ServiceName = serviceName);
        // Hosted services get up to 30 seconds to stop during shutdown.
        builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(30));
        builder.Logging.ClearProviders();
        return builder;
    }

    public static void UseLogger(
        HostApplicationBuilder builder,
        Serilog.ILogger logger,
        bool setGlobalLogger)
    {
        if (setGlobalLogger)
            Log.Logger = logger;
        // With dispose: true, the container disposes the logger when it is itself disposed.
        builder.Services.AddSerilog(logger, dispose: true);
    }
}
