using System.Text.Json;
using BelvoVio.Updater;
using Serilog;

namespace BelvoVio.Tests.Updater;

[Collection("cloud")]
public sealed class UpdaterApplyTests : IAsyncLifetime
{
    private readonly string dataDirectory = Directory.CreateTempSubdirectory("belvovio-updater-").FullName;
    private readonly string roleDirectory = Directory.CreateTempSubdirectory("belvovio-role-").FullName;
    private readonly Clock clock = new();
    private readonly EngineInstall install;
    private readonly RoleServiceControl service;

    public UpdaterApplyTests()
    {
        install = new EngineInstall(dataDirectory);
        service = new RoleServiceControl("venue", roleDirectory, install.Current, new LoggerConfiguration().CreateLogger());
        Copy(ServerOutput(), install.Current);
    }

    [Fact]
    public async Task BootRecoveryFinishesAHalfDoneSwapAndStartsTheRoleFromIt()
    {
        var before = await service.StartAsync(default);
        var state = install.Read();
        Assert.Equal(("1.0.0", "idle"), (state.RunningVersion, state.Phase));
        var predecessor = install.CurrentHash;
        await install.CaptureVerifiedPredecessorAsync(default);
        install.Commit(state with { HighestAdmittedVersion = "1.0.1", PredecessorVersion = "1.0.0", PredecessorSha256 = predecessor, Phase = "applying" });

        // The swap stopped between its two moves: the new tree staged and journaled, current/ moved out.
        var engine = Path.GetDirectoryName(install.Current)!;
        Copy(install.Current, Path.Combine(engine, "incoming"));
        File.WriteAllText(Path.Combine(engine, "incoming", "release.txt"), "1.0.1");
        File.WriteAllText(Path.Combine(engine, "journal.json"), """{"operation":"swap","version":"1.0.1","sha256":"00"}""");
        Directory.Move(install.Current, Path.Combine(engine, "outgoing"));

        var recovery = new UpdaterBootRecovery(dataDirectory, install, service, clock);
        Assert.True(recovery.RecoveryNeeded);
        await BootRecovery.RunAsync(recovery, clock, default);

        Assert.False(recovery.RecoveryNeeded);
        Assert.Equal(["current", "predecessor"], Directory.GetDirectories(engine).Select(Path.GetFileName).Order());
        Assert.True(File.Exists(Path.Combine(install.Current, "release.txt")));
        state = install.Read();
        Assert.Equal(("1.0.1", "probation", clock.BootId), (state.RunningVersion, state.Phase, state.ProbationBootId));
        var after = service.Running()!;
        Assert.NotEqual(before.Id, after.Id);
        Assert.Contains(install.Current, after.CommandLine);
        Assert.Equal("ok", JsonDocument.Parse(File.ReadAllBytes(recovery.BootPassPath)).RootElement.GetProperty("result").GetString());
    }

    /// <summary>The server as built (framework-dependent), the engine a first install puts in engine/current.</summary>
    private static string ServerOutput()
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(folder.FullName, "BelvoVio.sln")))
            folder = folder.Parent!;
        return Path.Combine(folder.FullName, "bin", "Debug", "net10.0");
    }

    private static void Copy(string from, string to)
    {
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await service.StopAndWaitForExitAsync(default);
        Directory.Delete(dataDirectory, recursive: true);
        Directory.Delete(roleDirectory, recursive: true);
    }

    private sealed class Clock : IBootClock
    {
        public ulong Milliseconds { get; set; } = 1_000_000;
        public Guid BootId { get; } = Guid.NewGuid();
    }
}
