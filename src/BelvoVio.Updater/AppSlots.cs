namespace BelvoVio.Updater;

/// <summary>One installed app version, with the hash of the inventory it was populated from.</summary>
public sealed record AppSlot(string Version, string InventorySha256);

/// <summary>
/// The installed app versions: Current runs, Previous is the flip-back target, FlipBackUsed lists
/// versions already flipped away from once.
/// </summary>
public sealed record AppSlots(string Current, string? Previous, AppSlot[] Installed, string SecurityFloor,
    string[] FlipBackUsed);

public sealed class AppSlotManager(IAppSlotPlatform platform, ICommandLedger ledger)
{
    /// <summary>
    /// Flips back off a quarantined current version once, then locks and deletes every other
    /// quarantined version that no process still runs; the new state is committed.
    /// </summary>
    public AppSlots EnforceQuarantine(AppSlots state)
    {
        var quarantined = ledger.Read().EnforcedAppQuarantine.ToHashSet(StringComparer.Ordinal);
        var next = state;
        if (quarantined.Contains(state.Current) && state.Previous is { } previous
            && !quarantined.Contains(previous) && state.Installed.Any(s => s.Version == previous))
        {
            next = next with
            {
                Current = previous,
                Previous = null,
                FlipBackUsed = [.. next.FlipBackUsed.Where(v => v != state.Current), state.Current],
            };
        }
        var removed = new List<AppSlot>();
        foreach (var slot in next.Installed.Where(s => s.Version != next.Current && quarantined.Contains(s.Version)))
        {
            // Execute is taken away first, so no process can start between the check and the delete.
            platform.SetUsersExecute(slot.Version, false);
            if (!platform.HasProcesses(slot.Version))
                removed.Add(slot);
        }
        if (next == state && removed.Count == 0)
            return state;
        next = next with
        {
            Installed = next.Installed.Except(removed).ToArray(),
            Previous = removed.Any(s => s.Version == next.Previous) ? null : next.Previous,
        };
        // The slots are committed without the removed versions before their directories go.
        platform.Commit(next);
        foreach (var slot in removed)
            platform.DeleteVerifiedDirectory(slot.Version, slot.InventorySha256);
        return next;
    }

    /// <summary>
    /// Installs a newer, unquarantined version at or above the floor beside the current one; a
    /// version flipped back from is only installed again on an explicit retry.
    /// </summary>
    public AppSlots Populate(AppSlots state, VerifiedAppInventory inventory, bool explicitRetry)
    {
        var version = Versions.App(inventory.Version);
        Versions.Hash(inventory.Sha256);
        if (ledger.Read().EnforcedAppQuarantine.Contains(version)
            || Versions.CompareApp(version, state.SecurityFloor) < 0
            || Versions.CompareApp(version, state.Current) <= 0)
            throw new UpdateRefused("trustRefused");
        if (!explicitRetry && state.FlipBackUsed.Contains(version))
            throw new UpdateRefused("healthFailed");
        if (state.Installed.FirstOrDefault(s => s.Version == version) is { } installed)
            return installed.InventorySha256 == inventory.Sha256 ? state : throw new UpdateRefused("trustRefused");
        platform.PopulateNew(inventory);
        return state with { Installed = [.. state.Installed, new AppSlot(version, inventory.Sha256)] };
    }

    /// <summary>Makes an installed version current, keeping the old current as the flip-back target.</summary>
    public AppSlots Flip(AppSlots state, string version)
    {
        if (!state.Installed.Any(s => s.Version == version))
            throw new UpdateRefused("trustRefused");
        return version == state.Current ? state : state with { Previous = state.Current, Current = version };
    }
}
