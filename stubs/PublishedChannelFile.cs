// Stands in for the service's registry Parameters key, where the Windows service publishes its pipe names:
// <data-dir>/channel.json, {"App":{"name","installationId"},"Control":{...}}, replaced whole, readable by
// every local user (as the key is by Users) and written by the service only.
using System.Text.Json;
using BelvoVio.LocalChannel;

namespace BelvoVio.Server.Stubs;

public sealed class PublishedChannelFile(string dataDirectory) : IChannelPublisher
{
    public void Publish(IReadOnlyDictionary<PipeKind, PublishedChannel> channels)
    {
        var path = Path.Combine(dataDirectory, "channel.json");
        var written = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(written, JsonSerializer.Serialize(channels.ToDictionary(c => c.Key.ToString(), c => c.Value), JsonSerializerOptions.Web));
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(written, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead | UnixFileMode.OtherRead);
        File.Move(written, path, overwrite: true);
    }

    // One pipe's published channel, as the role's clients read it.
    public PublishedChannel Read(PipeKind kind)
    {
        using var published = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(dataDirectory, "channel.json")));
        return published.RootElement.GetProperty(kind.ToString()).Deserialize<PublishedChannel>(JsonSerializerOptions.Web);
    }
}
