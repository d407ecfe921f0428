using BelvoVio.Server.Core.Hosting;

namespace BelvoVio.Updater;

/// <summary>
/// The updater's start: --data-dir &lt;absolute path&gt; --role venue|gateway --role-data-dir &lt;absolute
/// path&gt;, each exactly once, as "--name value" or "--name=value". The role and its data dir (where it
/// publishes its pipes and keeps its installation id) stand in for the role's service registration.
/// </summary>
public sealed record UpdaterRunArguments(string DataDir, ServerRole Role, string RoleDataDir)
{
    private const string Usage = "Usage: --data-dir <absolute path> --role venue|gateway --role-data-dir <absolute path>";

    public static UpdaterRunArguments Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var parts = args[i].Split('=', 2);
            var value = parts.Length == 2 ? parts[1] : i + 1 < args.Length ? args[++i] : null;
            if (parts[0].ToLowerInvariant() is not ("--data-dir" or "--role" or "--role-data-dir")
                || string.IsNullOrWhiteSpace(value) || value.StartsWith("--", StringComparison.Ordinal) || !values.TryAdd(parts[0], value))
                throw new ArgumentException(Usage);
        }
        if (values.Count != 3) throw new ArgumentException(Usage);
        var role = values["--role"].ToLowerInvariant() switch
        {
            "venue" => ServerRole.Venue,
            "gateway" => ServerRole.Gateway,
            _ => throw new ArgumentException("--role must be venue or gateway."),
        };
        var roleDataDir = ServiceCommandPath.Validate(values["--role-data-dir"]);
        if (!Directory.Exists(roleDataDir)) throw new ArgumentException("--role-data-dir must be the role's data dir.");
        return new(ServiceCommandPath.Validate(values["--data-dir"]), role, roleDataDir);
    }
}
