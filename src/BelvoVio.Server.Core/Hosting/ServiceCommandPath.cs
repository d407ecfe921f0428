/*
 * Checks paths given on a command line and wraps them in quotes for one.
 */
namespace BelvoVio.Server.Core.Hosting;

public static class ServiceCommandPath
{
    public static string Validate(string path)
    {
        if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException("A fully qualified path is required.");
        if (path.Any(c => c == '"' || char.IsControl(c)))
            throw new ArgumentException("A path cannot contain quotes or control characters.");

        return Path.GetFullPath(path);
    }

    public static string Quote(string validatedPath)
    {
        // Trailing backslashes are doubled so the closing quote is not read as escaped; for
        // example, C:\Data\ becomes "C:\Data\\".
        var trailingBackslashes = validatedPath.Reverse().TakeWhile(c => c == '\\').Count();
        return '"' + validatedPath + new string('\\', trailingBackslashes) + '"';
    }
}
