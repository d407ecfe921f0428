namespace BelvoVio.Venue.Serving;

/// <summary>
/// For a platform where the link cannot be read: there is never a link.
/// </summary>
public sealed class UnknownPresenceLink : IPresenceLinkSource
{
    /// <summary>
    /// Always null, so anything needing the link sees none.
    /// </summary>
    public PresenceLink? Read() => null;
}
