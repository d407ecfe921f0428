/*
 * Checks that the server's command-line parser accepts a well-formed role and data directory and
 * refuses malformed ones. It also checks that a file logger built from the parsed run masks a
 * registered secret. The first test disposes the logger before reading its single log file. The
 * second test runs every refused command line through the same Parse call, then parses one with no
 * role flag.
 */
using BelvoVio.Server.Core.Hosting;
using BelvoVio.Server.Core.Logging;

namespace BelvoVio.Tests.Core;

public sealed class ServerStartTests
{
    [Fact]
    public void ParsedStartLogsThroughTheRedactor()
    {
        var dataDir = Path.Combine(Path.GetTempPath(), "belvovio-start-" + Guid.NewGuid().ToString("N"));
        // The role is given as two separate arguments and the data dir in the joined "=" form, so
        // one call covers both spellings; ExplicitRole is true because --role appears.
        var run = ServerRunArguments.Parse(["--role", "venue", "--data-dir=" + dataDir]);
        Assert.Equal(ServerRole.Venue, run.Role);
        Assert.True(run.ExplicitRole);
        Assert.Equal(dataDir, run.DataDir);

        var redactor = new SecretRedactor();
        redactor.SetSecrets("supersecret-token-1234");
        var logDir = Path.Combine(run.DataDir, "logs");
        // With console off, the file under logs is the only output the assertions below can
        // inspect.
        var logger = ServiceLogging.Create(logDir, "venue", ServerProgram.ServiceName(run.Role), redactor, console: false);
        logger.Information("credential {Credential}", "supersecret-token-1234");
        ((IDisposable)logger).Dispose();

        // Single fails if the logger wrote no file matching venue-*.log, or more than one.
        var text = File.ReadAllText(Directory.GetFiles(logDir, "venue-*.log").Single());
        // The redactor keeps only the last four characters of the registered secret behind
        // asterisks, so the value ending in 1234 appears as ****1234.
        Assert.Contains("credential ****1234", text);
        Assert.DoesNotContain("supersecret", text);
        Directory.Delete(dataDir, recursive: true);
    }

    [Fact]
    public void MalformedArgumentsAreRefused()
    {
        var absolute = Path.GetTempPath();
        // In order: an unknown role, a relative data dir, --role twice, --data-dir twice, --role
        // with no value before another flag, --role as the last argument, a stray argument after
        // both flags, and a data dir with a quote character.
        string[][] refused =
        [
            ["--role", "bogus", "--data-dir", absolute],
            ["--role", "venue", "--data-dir", "relative/dir"],
            ["--role", "venue", "--role", "gateway"],
            ["--data-dir", absolute, "--data-dir", absolute],
            ["--role", "--data-dir", absolute],
            ["--role"],
            ["--role", "venue", "--data-dir", absolute, "extra"],
            ["--role", "venue", "--data-dir", absolute + "\"q"],
        ];
        foreach (var args in refused)
            Assert.Throws<ArgumentException>(() => ServerRunArguments.Parse(args));

        // With no --role the parser falls back to gateway, leaves DataDir null and hands the
        // unrecognised argument on as RoleArguments, while "extra" after an explicit role and data
        // dir is refused above.
        var implicitGateway = ServerRunArguments.Parse(["extra"]);
        Assert.Equal(ServerRole.Gateway, implicitGateway.Role);
        Assert.False(implicitGateway.ExplicitRole);
        Assert.Null(implicitGateway.DataDir);
        Assert.Equal(["extra"], implicitGateway.RoleArguments);
    }
}
