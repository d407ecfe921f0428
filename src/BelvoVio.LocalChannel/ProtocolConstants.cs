/*
 * Holds the role names used on the local channel and builds the versioned media type for its
 * message envelopes.
 */
namespace BelvoVio.LocalChannel;

public static class ProtocolConstants
{
    public const string Updater = "updater";
    public const string DesktopApp = "desktop-app";
    public const string ServerService = "server-service";

    public static string EnvelopeContentType(int schemaVersion)
    {
        // Schema versions start at 1, so zero or negative values throw instead of producing a v0
        // or negative media type.
        if (schemaVersion < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(schemaVersion));
        }

        // Version 3 yields "application/vnd.belvovio.channel.v3+json".
        return $"application/vnd.belvovio.channel.v{schemaVersion}+json";
    }
}
