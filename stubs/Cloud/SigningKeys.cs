// Part of the cloud stand-in (see Program.cs): the update signing keys it keeps in its state folder.
using System.Security.Cryptography;

namespace BelvoVio.Cloud;

/// <summary>
/// The stand-in's own P-256 signing keys for the updater: device commands (device-command-key.pem),
/// the app inventory (app-inventory-key.pem) and engine release manifests (release-key.pem), each
/// created once in the state folder. The private keys never leave it; <see cref="BuildProperties"/>
/// gives a build the public halves.
/// </summary>
internal static class SigningKeys
{
    internal const string DeviceCommandFile = "device-command-key.pem";
    internal const string AppInventoryFile = "app-inventory-key.pem";
    internal const string ReleaseFile = "release-key.pem";

    internal static ECDsa Open(string stateDirectory, string file)
    {
        Directory.CreateDirectory(stateDirectory);
        var path = Path.Combine(stateDirectory, file);
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(path))
        {
            key.ImportFromPem(File.ReadAllText(path));
            return key;
        }
        File.WriteAllText(path + ".tmp", key.ExportPkcs8PrivateKeyPem());
        File.SetUnixFileMode(path + ".tmp", UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(path + ".tmp", path, overwrite: false);
        return key;
    }

    /// <summary>The MSBuild properties that point the updater's compiled trust keys at these keys.</summary>
    internal static string BuildProperties(string stateDirectory)
    {
        string Spki(string file)
        {
            using var key = Open(stateDirectory, file);
            return Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        }
        string Sha256(string spki) => Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(spki)));
        var command = Spki(DeviceCommandFile);
        var inventory = Spki(AppInventoryFile);
        return $"-p:DeviceCommandKey={command} -p:DeviceCommandKeySha256={Sha256(command)} " +
            $"-p:AppInventoryKey={inventory} -p:AppInventoryKeySha256={Sha256(inventory)} " +
            $"-p:ReleaseManifestKey={Spki(ReleaseFile)}";
    }
}
