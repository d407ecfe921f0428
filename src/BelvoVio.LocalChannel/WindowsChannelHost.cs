using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace BelvoVio.LocalChannel;

/// <summary>The Windows side of serving the channel: pipes under their ChannelPolicy ACL, the
/// client's facts from WindowsIdentityReader and the names under the service's Parameters key.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsChannelHost
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint pid);

    /// <summary>
    /// The ACL is applied at creation, so the pipe never exists without it. Buffer sizes of 0 leave
    /// sizing to the system.
    /// </summary>
    public static NamedPipeServerStream CreatePipe(string name, string sddl)
    {
        var security = new PipeSecurity();
        security.SetSecurityDescriptorSddlForm(sddl);
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
    }

    public sealed class PeerIdentity : IPeerIdentity
    {
        /// <summary>
        /// A failed lookup or process id 0 is refused rather than read.
        /// </summary>
        public ProcessFacts Client(NamedPipeServerStream pipe) =>
            GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid) && pid != 0
                ? WindowsIdentityReader.Process(pid)
                : throw new ChannelRefusedException("refused");

        public ProcessFacts Process(uint processId) => WindowsIdentityReader.Process(processId);
    }

    public sealed class ParametersPublisher(ChannelRole role) : IChannelPublisher
    {
        public void Publish(IReadOnlyDictionary<PipeKind, PublishedChannel> channels)
        {
            var security = new RegistrySecurity();
            // The key always gets the Control-kind ACL, which grants the role's service SID and
            // never the updater's SID.
            security.SetSecurityDescriptorSddlForm(ChannelPolicy.ParametersSddl(role, PipeKind.Control));
            using var parameters = Registry.LocalMachine.CreateSubKey(
                @"SYSTEM\CurrentControlSet\Services\" + ChannelPolicy.Service(role) + @"\Parameters",
                RegistryKeyPermissionCheck.ReadWriteSubTree, security);
            foreach (var (kind, channel) in channels)
            {
                parameters.SetValue(kind + "Pipe", channel.Name);
                // This is rewritten once per channel, and the last value wins. With no channels,
                // the key is still created but gets no values.
                parameters.SetValue("InstallationId", channel.InstallationId.ToString("D"));
            }
        }
    }
}
