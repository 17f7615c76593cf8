/*
 * Tests fetching the published catalogue, falling back to the local copy when the server fails,
 * refusing a catalogue in a newer format, and comparing versions. The tests alter the published
 * file and restore it in finally blocks so that later tests find it intact.
 */
using ScolarStore.Services;

namespace ScolarStore.Tests;

public class CatalogueTests : TestMagasin
{
    static string Publie => Path.Combine(Editeur, "site", "store", "catalog.json");

    [Fact]
    public async Task ReleveLeCatalogueEtSeRabatSurLaCopieLocale()
    {
        var service = new ServiceCatalogue();
        await service.ReleverAsync();
        Assert.False(service.HorsLigne);
        Assert.Equal("Notes", service.Trouver("NOTES")?.Nom);
        // A successful fetch stores the exact published text as the local copy.
        Assert.Equal(File.ReadAllText(Publie), File.ReadAllText(Chemins.CacheCatalogue));

        string texte = File.ReadAllText(Publie);
        File.Delete(Publie);
        try
        {
            await service.ReleverAsync();
        }
        finally { File.WriteAllText(Publie, texte); }
        Assert.True(service.HorsLigne);
        Assert.NotNull(service.Trouver("notes"));
        // Deleting the published file makes the server answer 404. The service then keeps the
        // cached catalogue and sets HorsLigne.
        Assert.Equal("Catalogue non actualisé (le serveur répond 404) : affichage de la dernière copie connue.", service.Message);
    }

    [Fact]
    public async Task UnCatalogueDUnFormatPlusRecentNEstNiAfficheNiCopie()
    {
        var service = new ServiceCatalogue();
        await service.ReleverAsync();
        string copie = File.ReadAllText(Chemins.CacheCatalogue);

        string texte = File.ReadAllText(Publie);
        // A format 2 catalogue is refused: the format 1 catalogue already in memory stays, and the
        // local copy is not overwritten.
        File.WriteAllText(Publie, """{ "format": 2, "applications": [] }""");
        try
        {
            await service.ReleverAsync();
        }
        finally { File.WriteAllText(Publie, texte); }
        Assert.Equal("Une nouvelle version de Scolar Store est nécessaire pour lire ce catalogue.", service.Message);
        Assert.Equal(1, service.Catalogue?.Format);
        Assert.NotNull(service.Trouver("notes"));
        Assert.Equal(copie, File.ReadAllText(Chemins.CacheCatalogue));
    }

    [Theory]
    [InlineData("1.10", "1.9", 1)]
    [InlineData("1.2.0-beta", "1.2.0", 0)]
    [InlineData("1.2", "1.2.0.0", 0)]
    [InlineData("2.0", "10.0", -1)]
    public void ComparerLitLesVersionsPartieParPartie(string a, string b, int attendu) =>
        Assert.Equal(attendu, ServiceCatalogue.Comparer(a, b));
}
