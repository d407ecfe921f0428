using System.Text.Json;

namespace BelvoVio.Updater;

/// <summary>
/// The command ledger kept in &lt;data-dir&gt;/updater/ledger.json; an absent file is the empty ledger.
/// Each commit is written beside the file, flushed and moved over it, so a crash leaves the old
/// ledger or the new one.
/// </summary>
public sealed class CommandLedgerFile : ICommandLedger
{
    private readonly string path;

    public CommandLedgerFile(string dataDirectory)
    {
        path = Path.Combine(dataDirectory, "updater", "ledger.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    }

    public CommandLedger Read() => File.Exists(path)
        ? JsonSerializer.Deserialize(File.ReadAllBytes(path), UpdateJsonContext.Default.CommandLedger)!
        : new CommandLedger(0, false, []);

    public void Commit(CommandLedger state) =>
        EngineInstall.Write(path, JsonSerializer.SerializeToUtf8Bytes(state, UpdateJsonContext.Default.CommandLedger));
}
