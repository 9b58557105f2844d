/*
 * Checks that the embedded catalogues pass the data loader's integrity validation.
 */
namespace LootEmpire.Tests;

public class CatalogueTests
{
    [Fact]
    public async Task EmbeddedCataloguesPassValidation()
    {
        Assert.True(await new loot.Services.DataLoaderService().ValidateDataIntegrityAsync());
    }
}
