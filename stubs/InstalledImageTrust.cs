// Stands in for the installed-image trust (IInstalledImageTrust) that the tree calls but never holds: an
// image is trusted as installed when it and every folder above it belong to root and no one else may write
// them, as only an administrator can put an image under Program Files. Outside Unix it trusts nothing.
using BelvoVio.LocalChannel;
using Mono.Unix;

namespace BelvoVio.Server.Stubs;

public sealed class InstalledImageTrust : IInstalledImageTrust
{
    public bool Verify(ProcessFacts process, PeerKind kind)
    {
        if (OperatingSystem.IsWindows() || !Path.IsPathFullyQualified(process.Image))
            return false;
        for (var path = process.Image; path is not null; path = Path.GetDirectoryName(path))
        {
            var entry = new UnixFileInfo(path);
            if (!entry.Exists || entry.OwnerUserId != 0
                || (entry.FileAccessPermissions & (FileAccessPermissions.GroupWrite | FileAccessPermissions.OtherWrite)) != 0)
                return false;
        }
        return true;
    }
}
