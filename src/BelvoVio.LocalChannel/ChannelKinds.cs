namespace BelvoVio.LocalChannel;

/// <summary>The pipe a session was accepted on.</summary>
public enum PipeKind
{
    App,
    Control,
    Helper,
    Updater
}

/// <summary>Who is at the other end of a pipe, as the OS facts classify it.</summary>
public enum PeerKind
{
    App,
    Admin,
    Updater,
    Launcher,
    Service
}

/// <summary>The role the service runs. The names are the contract: they go on the wire
/// lower-cased ("venue", "gateway"). ServerRole and InstallRole name the same roles; map them by
/// name, never by number.</summary>
public enum ChannelRole
{
    Venue,
    Gateway
}
