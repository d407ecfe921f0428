// Stands in for the legacy gateway, an outside program the gateway role replaces: its install is one folder
// (<data-dir>/legacy-gateway unless another is given). Retiring it removes that folder (finalized); a folder
// already gone is already finalized; a folder that cannot be removed is refused as legacyRemovalFailed.
namespace BelvoVio.Updater;

public sealed class LegacyGatewayInstall(string folder) : ILegacyRetirementPort
{
    public string Folder => folder;

    public Task<LegacyRetirementResult> RetireAsync(LegacyRetirementCommand command, DateTimeOffset? cloudUtc, CancellationToken ct)
    {
        if (!Directory.Exists(folder))
            return Task.FromResult(new LegacyRetirementResult(LegacyRetirementOutcome.AlreadyFinalized));
        try
        {
            Directory.Delete(folder, recursive: true);
            return Task.FromResult(new LegacyRetirementResult(LegacyRetirementOutcome.Finalized));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(new LegacyRetirementResult(LegacyRetirementOutcome.Refused, "legacyRemovalFailed"));
        }
    }
}
