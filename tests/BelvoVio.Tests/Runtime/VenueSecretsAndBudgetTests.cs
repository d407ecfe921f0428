/*
 * Two unit tests. One follows a sealed secret through absent, written, read and refused states,
 * with VenueSealedSecrets over a KeyFileProtector in a temporary directory. The other follows
 * VenueStoreBudget reservations against a 1000-byte ceiling, where existing files count as used
 * and free space comes from an injected function.
 */
using System.Security.Cryptography;
using BelvoVio.Server.Stubs;
using BelvoVio.Venue.Runtime;
using BelvoVio.Venue.Storage;

namespace BelvoVio.Tests.Runtime;

public sealed class VenueSecretsAndBudgetTests : IDisposable
{
    readonly string directory = Directory.CreateTempSubdirectory("belvovio-venue-").FullName;

    public void Dispose() => Directory.Delete(directory, recursive: true);

    [Fact]
    public void SealedSecretReadsBackAndIsRefusedForAnotherVenue()
    {
        var protector = new KeyFileProtector(directory);
        var binding = new VenueSecretBinding("BelvoVioVenue", "S-1-5-80-1-2-3-4-5", Guid.NewGuid(), "urn:belvovio:deployment:test",
            Guid.NewGuid(), Guid.NewGuid());
        // The secrets get the directory, the binding, the key protector and the StoreFiles check.
        var secrets = new VenueSealedSecrets(directory, binding, protector, new StoreFiles().Check);
        var master = RandomNumberGenerator.GetBytes(32);

        Assert.Equal(VenueSecretState.Absent, secrets.Inspect("store-master"));
        secrets.WriteNew("store-master", master);
        Assert.Equal(VenueSecretState.Current, secrets.Inspect("store-master"));
        Assert.Equal(master, secrets.Read("store-master"));
        // Writing an existing name again is refused even with identical bytes.
        Assert.Throws<VenueRuntimeRefusal>(() => secrets.WriteNew("store-master", master));

        // Same directory and protector, and a binding differing only in VenueId: the secret reads
        // as Foreign and Read throws.
        var other = new VenueSealedSecrets(directory, binding with { VenueId = Guid.NewGuid() }, protector, new StoreFiles().Check);
        Assert.Equal(VenueSecretState.Foreign, other.Inspect("store-master"));
        Assert.Throws<VenueRuntimeRefusal>(() => other.Read("store-master"));
    }

    [Fact]
    public async Task BudgetReservesUpToItsCeilingAndRefusesPastIt()
    {
        var root = Directory.CreateDirectory(Path.Combine(directory, "sales")).FullName;
        // This 100-byte file counts as used, so only 900 of the 1000-byte ceiling is free.
        File.WriteAllBytes(Path.Combine(root, "held.bin"), new byte[100]);
        using var budget = new VenueStoreBudget(root, maximum: 1000, minimumFree: 0, free: () => 10_000);
        var sale = new SaleGeneration(5, Guid.NewGuid());

        // 100 held plus 900 reserved reaches the ceiling exactly, so even one more byte is refused
        // with null rather than an exception.
        var first = await budget.ReserveAsync(sale, 900, default);
        Assert.NotNull(first);
        Assert.Null(await budget.ReserveAsync(sale, 1, default));
        // Completing at 500 gives back the unused 400: used becomes 100 + 500 = 600, and 400 fits
        // again exactly.
        await first.CompleteAsync(500);
        Assert.Equal(600, budget.Used);
        Assert.NotNull(await budget.ReserveAsync(sale, 400, default));
        Assert.Null(await budget.ReserveAsync(sale, 1, default));
        // A reservation that has already completed throws when completed again.
        await Assert.ThrowsAsync<VenueRuntimeRefusal>(async () => await first.CompleteAsync(0));
    }
}
