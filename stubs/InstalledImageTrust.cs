// Stands in for the installed-image trust (IInstalledImageTrust) that the tree calls but never holds: an
// image is trusted as installed when it and every folder above it belong to root and no one else may write
// them, as only an administrator can put an image under Program Files. The App's launcher is such an image
// whose command line runs a file named BelvoVio.Launcher.* (e.g. BelvoVio.Launcher.dll under dotnet) that is
// trusted the same way. Outside Unix it trusts nothing.
using BelvoVio.LocalChannel;
using Mono.Unix;

namespace BelvoVio.Server.Stubs;

public sealed class InstalledImageTrust : IInstalledImageTrust
{
    public bool Verify(ProcessFacts process, PeerKind kind)
    {
        if (kind == PeerKind.Launcher)
            return process.CommandLine.Split(' ') is [_, var launcher, ..] && Path.GetFileName(launcher).StartsWith("BelvoVio.Launcher.", StringComparison.Ordinal)
                && Trusted(launcher) && Trusted(process.Image);
        return Trusted(process.Image);
    }

    private static bool Trusted(string image)
    {
        if (OperatingSystem.IsWindows() || !Path.IsPathFullyQualified(image))
            return false;
        for (var path = image; path is not null; path = Path.GetDirectoryName(path))
        {
            var entry = new UnixFileInfo(path);
            if (!entry.Exists || entry.OwnerUserId != 0
                || (entry.FileAccessPermissions & (FileAccessPermissions.GroupWrite | FileAccessPermissions.OtherWrite)) != 0)
                return false;
        }
        return true;
    }
}
