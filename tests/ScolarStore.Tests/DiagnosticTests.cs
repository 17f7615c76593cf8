/*
 * Runs the real diagnostic without the TestMagasin setup. It expects all five steps to succeed and
 * the report to end with the success sentence followed by a newline.
 */
using ScolarStore.Services;

namespace ScolarStore.Tests;

public class DiagnosticTests
{
    [Fact]
    public async Task LeRapportDitQueToutFonctionne()
    {
        var rapport = await new ServiceDiagnostic().TesterAsync();
        Assert.All(rapport.Etapes, e => Assert.True(e.Ok, e.Nom + " : " + e.Detail));
        Assert.Equal(5, rapport.Etapes.Count);
        Assert.Contains("[ok]   Catalogue", rapport.Texte);
        Assert.EndsWith("Tout fonctionne : le magasin peut relever le catalogue et télécharger les applications." + Environment.NewLine, rapport.Texte);
    }
}
