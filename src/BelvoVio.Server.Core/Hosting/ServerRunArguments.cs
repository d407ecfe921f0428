/*
 * Parses command-line arguments into a role, a data directory and the leftover arguments. It
 * accepts --role and --data-dir either as name=value or as a name followed by a separate value.
 */
namespace BelvoVio.Server.Core.Hosting;

public sealed record ServerRunArguments(ServerRole Role, string DataDir, string[] RoleArguments)
{
    public bool ExplicitRole { get; init; }

    public static ServerRunArguments Parse(string[] args)
    {
        ServerRole? role = null;
        string? dataDir = null;
        var roleArguments = new List<string>();

        for (var i = 0; i < args.Length; i++) {
            var assignmentParts = args[i].Split('=', 2);
            var isRole = assignmentParts[0].Equals("--role", StringComparison.OrdinalIgnoreCase);
            var isDataDir = assignmentParts[0].Equals("--data-dir", StringComparison.OrdinalIgnoreCase);
            if (!isRole && !isDataDir) {
                roleArguments.Add(args[i]);
                continue;
            }

            // The value is the text after '=', or else the next argument, which is consumed; for
            // example, ["--role", "venue"] moves i past "venue".
            var value = assignmentParts.Length == 2
                ? assignmentParts[1]
                : i + 1 < args.Length ? args[++i] : null;
            // Rejecting a value that begins with "--" stops "--role --data-dir" from taking the
            // next flag as the role.
            if (string.IsNullOrWhiteSpace(value) || value.StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException("--role and --data-dir require a value.");

            if (isRole) {
                if (role is not null) throw new ArgumentException("--role must be specified only once.");
                role = value.ToLowerInvariant() switch {
                    "gateway" => ServerRole.Gateway,
                    "venue" => ServerRole.Venue,
                    _ => throw new ArgumentException("--role must be gateway or venue.")
                };
            } else {
                if (dataDir is not null) throw new ArgumentException("--data-dir must be specified only once.");
                dataDir = ServiceCommandPath.Validate(value);
            }
        }

        var explicitRole = role.HasValue;
        var resolvedRole = role ?? ServerRole.Gateway;
        // Without --role, the role falls back to Gateway and leftover arguments pass through. With
        // an explicit role, any extra argument is an error.
        if (explicitRole && roleArguments.Count > 0)
            throw new ArgumentException("Installed roles accept only --role and --data-dir.");
        return new(resolvedRole, dataDir!, roleArguments.ToArray()) { ExplicitRole = explicitRole };
    }
}
