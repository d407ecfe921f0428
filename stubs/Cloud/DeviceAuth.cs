// Part of the cloud stand-in (see Program.cs): the device API's credential check.
namespace BelvoVio.Cloud;

/// <summary>
/// The device API's authentication: `Authorization: VenueDevice tvv_&lt;serverId:N&gt;.&lt;secret&gt;`, checked
/// against the credentials the pairing routes issued.
/// </summary>
internal static class DeviceAuth
{
    internal static Device? Find(CloudState state, HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        const string scheme = "VenueDevice ";
        if (!header.StartsWith(scheme, StringComparison.Ordinal)) return null;
        var credential = header[scheme.Length..];
        return state.Read(data => data.Devices.FirstOrDefault(d =>
            System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.ASCII.GetBytes(d.Credential), System.Text.Encoding.ASCII.GetBytes(credential))));
    }
}
