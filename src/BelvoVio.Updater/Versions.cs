/*
 * Validates and orders version strings and hashes, raising UpdateRefused("trustRefused") on
 * malformed input. Engine versions are three dotted numbers with no leading zeros, each at most
 * five digits. App versions may add a "-dev.N" suffix of up to nine digits. CloudTimeSample pairs
 * a cloud time with a boot-clock reading and boot id.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelvoVio.Updater;

public static partial class Versions
{
    [GeneratedRegex(@"\A(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\z")]
    private static partial Regex EnginePattern();

    [GeneratedRegex(@"\A(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})\.(0|[1-9][0-9]{0,4})(-dev\.(0|[1-9][0-9]{0,8}))?\z")]
    private static partial Regex AppPattern();

    public static Version Engine(string value)
    {
        if (!EnginePattern().IsMatch(value))
            throw new UpdateRefused("trustRefused");
        return Version.Parse(value);
    }

    public static string App(string value)
    {
        if (!AppPattern().IsMatch(value))
            throw new UpdateRefused("trustRefused");
        return value;
    }

    /// <summary>
    /// "1.2.3" against "1.2.3-dev.7" has equal engines and split lengths 1 and 2, so it returns 1
    /// and the release ranks above the dev build. "1.2.3-dev.7" against "1.2.3-dev.12" compares 7
    /// with 12 and returns -1.
    /// </summary>
    public static int CompareApp(string left, string right)
    {
        App(left);
        App(right);
        var leftParts = left.Split("-dev.", StringSplitOptions.None);
        var rightParts = right.Split("-dev.", StringSplitOptions.None);
        var engine = Engine(leftParts[0]).CompareTo(Engine(rightParts[0]));
        if (engine != 0)
            return engine;
        if (leftParts.Length != rightParts.Length)
            return leftParts.Length == 1 ? 1 : -1;
        return leftParts.Length == 1 ? 0 : long.Parse(leftParts[1]).CompareTo(long.Parse(rightParts[1]));
    }

    public static void Hash(string value)
    {
        // Only 64 lowercase hex characters pass. Uppercase digits are refused.
        if (value.Length != 64 || value.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f'))))
            throw new UpdateRefused("trustRefused");
    }
}

public sealed record CloudTimeSample(DateTimeOffset Utc, ulong ReceivedAt, Guid BootId);

#pragma warning disable CA1031
