// Part of the cloud stand-in (see Program.cs): a JSON state file in its state folder.
using System.Text.Json;

namespace BelvoVio.Cloud;

/// <summary>
/// One JSON file of a route group's own state in the stand-in's state folder, written when first
/// opened and rewritten whole after each change.
/// </summary>
internal class StateFile<T> where T : new()
{
    private readonly string path;
    private readonly T data;

    internal StateFile(string stateDirectory, string name)
    {
        path = Path.Combine(stateDirectory, name);
        data = File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllBytes(path)) ?? new T() : new T();
        Change(_ => 0);
    }

    /// <summary>Runs a change under the file's lock and saves the result.</summary>
    internal TResult Change<TResult>(Func<T, TResult> change)
    {
        lock (this)
        {
            var result = change(data);
            File.WriteAllBytes(path + ".tmp", JsonSerializer.SerializeToUtf8Bytes(data, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(path + ".tmp", path, overwrite: true);
            return result;
        }
    }

    internal TResult Read<TResult>(Func<T, TResult> read)
    {
        lock (this) return read(data);
    }
}
