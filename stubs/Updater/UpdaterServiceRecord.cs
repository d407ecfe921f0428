// Stands in for the Windows service control manager's record of the updater's own service: the image it
// runs (ImagePath) and its failure action (restart, or revert to the previous image). Kept as
// <data-dir>/updater/service.json, {"slot","image","failureAction":"restart"|"revert","revertSlot","revertImage"},
// replaced whole and read back from the file. The restart itself is a service manager's: it runs
// `dotnet <image> --data-dir …`, and `revertImage` when the process fails while the action is "revert".
using System.Text.Json;

namespace BelvoVio.Updater;

public sealed record UpdaterServiceConfig(string Slot, string Image, string FailureAction, string? RevertSlot, string? RevertImage);

public sealed class UpdaterServiceRecord(string dataDirectory)
{
    private readonly string path = Path.Combine(dataDirectory, "updater", "service.json");

    public UpdaterServiceConfig? Read() =>
        File.Exists(path) ? JsonSerializer.Deserialize<UpdaterServiceConfig>(File.ReadAllBytes(path), JsonSerializerOptions.Web) : null;

    public void Write(UpdaterServiceConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(config, JsonSerializerOptions.Web));
        File.Move(path + ".tmp", path, overwrite: true);
    }
}
