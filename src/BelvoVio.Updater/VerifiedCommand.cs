namespace BelvoVio.Updater;

/// <summary>A device command whose signature and shape CommandVerifier has checked.</summary>
public sealed class VerifiedCommand
{
    public DeviceCommand Value { get; }

    internal VerifiedCommand(DeviceCommand value) => Value = value;
}
