// Stands in for the Windows pipe peer identity (GetNamedPipeClientProcessId and WindowsIdentityReader):
// the client's pid and uid from SO_PEERCRED on the pipe's Unix socket, its image, command line and start
// time from /proc, and a token mapped from the uid: root is an elevated administrator, any other user a
// medium-integrity interactive user; a root process whose command line runs the updater's assembly is the updater
// service (SYSTEM with the updater's service SID). Unix users and the logon (the kernel session) get SIDs of their own.
using System.Globalization;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using BelvoVio.LocalChannel;

namespace BelvoVio.Server.Stubs;

public sealed class PeerCredentials : IPeerIdentity
{
    [DllImport("libc")]
    private static extern long sysconf(int name);

    private static readonly long ClockTicks = sysconf(2); // _SC_CLK_TCK

    public ProcessFacts Client(NamedPipeServerStream pipe)
    {
        var (pid, uid) = Peer(pipe.SafePipeHandle);
        return Facts(pid, uid);
    }

    /// <summary>The pid and uid of the process at the other end of a pipe's Unix socket (SO_PEERCRED).</summary>
    internal static (uint Pid, uint Uid) Peer(SafeHandle pipe)
    {
        using var socket = new Socket(new SafeSocketHandle(pipe.DangerousGetHandle(), ownsHandle: false));
        var credentials = new byte[12]; // struct ucred: pid, uid, gid
        socket.GetRawSocketOption(1, 17, credentials); // SOL_SOCKET, SO_PEERCRED
        return (BitConverter.ToUInt32(credentials, 0), BitConverter.ToUInt32(credentials, 4));
    }

    public ProcessFacts Process(uint processId) => Facts(processId, uint.Parse(
        File.ReadLines($"/proc/{processId}/status").First(line => line.StartsWith("Uid:")).Split('\t')[2], CultureInfo.InvariantCulture));

    private static ProcessFacts Facts(uint pid, uint uid)
    {
        // Fields after the command's closing parenthesis, from the third on: state, ppid, pgrp, session, ... starttime (22nd).
        var stat = File.ReadAllText($"/proc/{pid}/stat");
        var fields = stat[(stat.LastIndexOf(')') + 2)..].Split(' ');
        var boot = long.Parse(File.ReadLines("/proc/stat").First(line => line.StartsWith("btime ")).Split(' ')[1], CultureInfo.InvariantCulture);
        var started = DateTime.UnixEpoch.AddSeconds(boot).AddTicks(long.Parse(fields[19], CultureInfo.InvariantCulture) * TimeSpan.TicksPerSecond / ClockTicks);
        var image = File.ResolveLinkTarget($"/proc/{pid}/exe", returnFinalTarget: false)?.FullName ?? "";
        var commandLine = string.Join(' ', File.ReadAllText($"/proc/{pid}/cmdline").Split('\0', StringSplitOptions.RemoveEmptyEntries));
        var updater = commandLine.Split(' ').Take(3).Any(argument => Path.GetFileName(argument) is "BelvoVio.Updater" or "BelvoVio.Updater.dll");
        return new ProcessFacts(pid, started.ToFileTimeUtc(), image, commandLine,
            Token(uid, int.Parse(fields[3], CultureInfo.InvariantCulture), updater), fields[0] is not ("Z" or "X"));
    }

    internal static TokenFacts Token(uint uid, int session, bool updater = false)
    {
        const uint Enabled = 0x7; // mandatory, enabled by default, enabled
        var groups = new Dictionary<string, uint>(StringComparer.Ordinal)
        {
            [ChannelPolicy.Interactive] = Enabled,
            ["S-1-5-5-0-" + session] = 0xC0000000u | Enabled, // the logon id
            [uid == 0 ? ChannelPolicy.Administrators : "S-1-5-32-545"] = Enabled, // Administrators, else Users
        };
        if (uid == 0 && updater)
            groups[ChannelPolicy.UpdaterSid] = Enabled;
        return uid == 0 && updater ? new TokenFacts("S-1-5-18", groups, 16384, 1, false, false, false, session)
            : uid == 0
            ? new TokenFacts("S-1-22-1-0", groups, 12288, 2, false, false, false, session)
            : new TokenFacts("S-1-22-1-" + uid, groups, 8192, 1, false, false, false, session);
    }
}
