namespace BelvoVio.Server.Installation;

/// <summary>
/// This installation's id: made on the first start and kept in the data dir, so that every later
/// start answers the channel's handshake (and pairs) under the same id.
/// </summary>
public static class LocalInstallation
{
    public static Guid Id(string dataDirectory)
    {
        var path = Path.Combine(dataDirectory, "installation-id");
        if (!File.Exists(path))
        {
            var created = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (var file = new FileStream(created, FileMode.CreateNew, FileAccess.Write))
            {
                file.Write(System.Text.Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("D")));
                file.Flush(flushToDisk: true);
            }
            // Two first starts racing: the first id to land wins and the other is dropped.
            try { File.Move(created, path); }
            catch (IOException) when (File.Exists(path)) { File.Delete(created); }
        }
        return Guid.ParseExact(File.ReadAllText(path), "D");
    }
}
