// Stands in for the Windows client side of a service's pipe that WindowsChannelClient calls: CreateFileW
// (the pipe is opened with NamedPipeClientStream), GetNamedPipeServerProcessId (the server's pid by
// SO_PEERCRED on the pipe's Unix socket), the service manager's record of the running service
// (WindowsServiceIdentity.Mismatch: the server is the service when its process is root's and its image is
// trusted as installed; the service name and configured command have no record here) and the kernel's
// process table (WindowsIdentityReader.KernelProcess: start time and image from /proc).
using System.IO.Pipes;
using BelvoVio.LocalChannel;
using Microsoft.Win32.SafeHandles;

namespace BelvoVio.Server.Stubs;

public static class ServerPipeIdentity
{
    private const string Root = "S-1-22-1-0"; // PeerCredentials' SID of uid 0

    // As CreateFileW with OPEN_EXISTING: one attempt, no wait for the server.
    public static NamedPipeClientStream Open(string name)
    {
        var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            pipe.Connect(0);
            return pipe;
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            pipe.Dispose();
            throw new ChannelRefusedException("open:" + (failure is TimeoutException ? "absent" : ClosedToken.Of(failure)));
        }
    }

    public static bool ServerProcessId(SafePipeHandle pipe, out uint pid)
    {
        try
        {
            pid = PeerCredentials.Peer(pipe).Pid;
            return pid != 0;
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            pid = 0;
            return false;
        }
    }

    public static string? Mismatch(SafePipeHandle pipe, string service, string expectedBinary)
    {
        if (!ServerProcessId(pipe, out var pid))
            return "serverPid";
        try
        {
            var server = new PeerCredentials().Process(pid);
            if (!server.Alive || server.Token.UserSid != Root)
                return "serverNotService";
            return new InstalledImageTrust().Verify(server, PeerKind.Service) ? null : "serverImageUntrusted";
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            return "serverProcess";
        }
    }

    public static (long created, string path) KernelProcess(uint pid)
    {
        try
        {
            var server = new PeerCredentials().Process(pid);
            return server.Alive ? (server.CreationTime, server.Image) : (0, "");
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            return (0, "");
        }
    }
}
