// Stands in for the Windows service control manager, for the role's service and the updater's own start
// notices: it finds the running role through its Control pipe (the pipe named in <role-data-dir>/channel.json,
// the server's pid by SO_PEERCRED on its Unix socket), stops it with SIGTERM and waits for its exit, and
// starts it detached from the engine's install folder (`dotnet <folder>/BelvoVio.Server.dll --role <role>
// --data-dir <role-data-dir>`); pid, start time and alive come from /proc. The updater's start-pending and
// running notices are logged.
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Runtime.InteropServices;
using System.Text.Json;
using BelvoVio.LocalChannel;
using BelvoVio.Server.Stubs;

namespace BelvoVio.Updater;

public sealed class RoleServiceControl(string role, string roleDataDirectory, string installFolder, ILogger<RoleServiceControl> logger)
{
    [DllImport("libc", SetLastError = true)]
    private static extern int kill(int pid, int signal);

    public static readonly TimeSpan StartTimeout = TimeSpan.FromSeconds(60);

    public string Role => role;
    public string RoleDataDirectory => roleDataDirectory;
    public string Image => Path.Combine(installFolder, EngineInstall.ServerAssembly);

    /// <summary>The pipes the running role published, by kind (App, Control).</summary>
    public IReadOnlyDictionary<string, PublishedChannel> Published()
    {
        var path = Path.Combine(roleDataDirectory, "channel.json");
        return File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, PublishedChannel>>(File.ReadAllBytes(path), JsonSerializerOptions.Web) ?? []
            : new Dictionary<string, PublishedChannel>();
    }

    /// <summary>The pid of the process serving the role's pipe of that kind, or null when none answers.</summary>
    public uint? ServerOf(string kind)
    {
        if (!Published().TryGetValue(kind, out var channel) || string.IsNullOrEmpty(channel.Name))
            return null;
        try
        {
            using var pipe = ServerPipeIdentity.Open(channel.Name);
            return ServerPipeIdentity.ServerProcessId(pipe.SafePipeHandle, out var pid) && Facts(pid) is { Alive: true } ? pid : null;
        }
        catch (ChannelRefusedException)
        {
            return null;
        }
    }

    /// <summary>The role's running process (found through its Control pipe), or null.</summary>
    public ProcessFacts? Running() => ServerOf("Control") is { } pid ? Facts(pid) : null;

    public static ProcessFacts? Facts(uint pid)
    {
        try
        {
            return new PeerCredentials().Process(pid);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Sends SIGTERM to the running role and waits until its process is gone.</summary>
    public async Task StopAndWaitForExitAsync(CancellationToken ct)
    {
        if (Running() is not { } process)
            return;
        logger.LogInformation("Service manager: stopping the {Role} role (pid {Pid})", role, process.Id);
        kill((int)process.Id, 15);
        while (Facts(process.Id) is { Alive: true } still && still.CreationTime == process.CreationTime)
            await Task.Delay(200, ct);
        logger.LogInformation("Service manager: the {Role} role (pid {Pid}) exited", role, process.Id);
    }

    /// <summary>
    /// Starts the role detached from the install folder and waits until it serves its Control pipe;
    /// a role that exits first, or does not serve within a minute, did not start.
    /// </summary>
    public async Task<ProcessFacts> StartAsync(CancellationToken ct)
    {
        logger.LogInformation("Service manager: starting the {Role} role from {Image}", role, Image);
        var start = new ProcessStartInfo("/bin/sh") { UseShellExecute = false, RedirectStandardOutput = true };
        foreach (var argument in new[] { "-c", "setsid \"$0\" \"$@\" </dev/null >/dev/null 2>&1 & echo $!", "dotnet", Image, "--role", role, "--data-dir", roleDataDirectory })
            start.ArgumentList.Add(argument);
        uint started;
        using (var shell = Process.Start(start)!)
        {
            started = uint.Parse((await shell.StandardOutput.ReadToEndAsync(ct)).Trim(), System.Globalization.CultureInfo.InvariantCulture);
            await shell.WaitForExitAsync(ct);
        }
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(StartTimeout);
        while (true)
        {
            if (Running() is { } process && process.Id == started)
            {
                logger.LogInformation("Service manager: the {Role} role is running (pid {Pid})", role, process.Id);
                return process;
            }
            if (Facts(started) is not { Alive: true })
            {
                logger.LogWarning("Service manager: the {Role} role (pid {Pid}) exited before it served its pipes", role, started);
                throw new UpdateRefused("healthFailed");
            }
            await Task.Delay(250, timeout.Token);
        }
    }

    /// <summary>The role's answer to "status" on its Control pipe: the outcome and the status object.</summary>
    public async Task<JsonElement?> StatusAsync(CancellationToken ct)
    {
        if (!Published().TryGetValue("Control", out var channel))
            return null;
        await using var client = await WindowsChannelClient.ConnectService(role == "gateway" ? ChannelRole.Gateway : ChannelRole.Venue,
            PipeKind.Control, channel, Image, Guid.NewGuid(), ct, new InstalledImageTrust());
        using var reply = JsonDocument.Parse(await client.SendAsync("status", "{}"u8.ToArray(), ct));
        return reply.RootElement.Clone();
    }

    /// <summary>The updater's own start: SERVICE_START_PENDING with its checkpoint and wait hint.</summary>
    public void StartPending(int checkpoint, int waitHintMilliseconds) =>
        logger.LogInformation("Service manager: updater start pending (checkpoint {Checkpoint}, wait hint {WaitHint} ms)", checkpoint, waitHintMilliseconds);

    /// <summary>The updater's own start: SERVICE_RUNNING.</summary>
    public void UpdaterRunning() => logger.LogInformation("Service manager: updater running");
}
