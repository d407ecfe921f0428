namespace BelvoVio.Updater;

/// <summary>
/// The boot clock off Windows: the kernel's id of this boot (/proc/sys/kernel/random/boot_id) and
/// the milliseconds since boot of the monotonic clock.
/// </summary>
public sealed class LinuxBootClock : IBootClock
{
    public Guid BootId { get; } = Guid.ParseExact(File.ReadAllText("/proc/sys/kernel/random/boot_id").Trim(), "D");

    public ulong Milliseconds => (ulong)Environment.TickCount64;
}
