namespace BelvoVio.LocalChannel;

public sealed partial class ChannelAuthority
{
    /// <summary>
    /// Keeps the installation id and the clock that starts and measures every session's budget.
    /// </summary>
    public ChannelAuthority(Guid installationId, TimeProvider clock)
    {
        InstallationId = installationId;
        Clock = clock;
    }
}
