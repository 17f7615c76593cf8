/*
 * Tests installing from the catalogue, updating while keeping student files, and refusing bad
 * packages. It also checks that a cancelled or rejected install leaves the existing version and
 * the temporary folder unchanged.
 */
using ScolarStore.Services;

namespace ScolarStore.Tests;

public class InstallationTests : TestMagasin
{
    static string Fichier(string nom) => File.ReadAllText(Path.Combine(DossierNotes, nom));

    [Fact]
    public async Task InstalleUneApplicationDuCatalogue()
    {
        var catalogue = new ServiceCatalogue();
        await catalogue.ReleverAsync();
        var etapes = new List<ServiceApplications.Progression>();

        // Passing etapes.Add as the progress callback records every Progression. The last one
        // recorded is "Terminé".
        var resultat = await Applications.InstallerAsync(catalogue.Trouver("notes")!, etapes.Add);

        Assert.False(resultat.MiseAJour);
        Assert.Contains(etapes, e => e.Etape == "Téléchargement…" && e.Pourcentage == 100);
        Assert.Equal("Terminé", etapes[^1].Etape);
        var notes = Installee("Notes");
        Assert.Equal(("notes", catalogue.Trouver("notes")!.Version), (notes.Id, notes.Version));
        Assert.Equal("Manuel de Notes.pdf", Assert.Single(notes.Documents).Fichier);
        // The downloaded package must not remain in the temporary folder after installation.
        Assert.Empty(Directory.GetFiles(Chemins.Temporaire));
    }

    [Fact]
    public async Task LaMiseAJourEcarteLaVersionPrecedenteEtGardeLesDonneesDeLEleve()
    {
        await Installer(Notes("1.0.0", ("Notes.exe", "v1"), ("notes.db", "")));
        // The student edits notes.db after the install. The update must keep this edit even though
        // the new package also contains notes.db.
        File.WriteAllText(Path.Combine(DossierNotes, "notes.db"), "cahier");
        var plusAncienne = Directory.CreateDirectory(Path.Combine(Chemins.Ancien, "Notes", "0.9.0"));
        File.WriteAllText(Path.Combine(plusAncienne.FullName, "Notes.exe"), "v0");
        // An older 0.9.0 version dated one day earlier is set up here. After the update only 1.0.0
        // is listed, so the older copy is expected to be removed.
        plusAncienne.LastWriteTimeUtc = DateTime.UtcNow.AddDays(-1);

        var resultat = await Installer(Notes("1.1.0", ("Notes.exe", "v2"), ("notes.db", "")));

        Assert.True(resultat.MiseAJour);
        Assert.Equal("1.0.0", resultat.VersionPrecedente);
        Assert.Equal(["notes.db"], resultat.FichiersConserves);
        Assert.Equal("v2", Fichier("Notes.exe"));
        Assert.Equal("cahier", Fichier("notes.db"));
        Assert.Equal("v1", File.ReadAllText(Path.Combine(resultat.DossierAncien!, "Notes.exe")));
        Assert.Equal(["1.0.0"], Installee("Notes").VersionsPrecedentes);
    }

    [Fact]
    public async Task UneEmpreinteFausseEstRefuseeSansToucherALaVersionInstallee()
    {
        await Installer(Notes("1.0.0", ("Notes.exe", "v1")));
        var fausse = Notes("1.1.0", ("Notes.exe", "v2"));
        // A SHA-256 digest that does not match the package must be rejected. The rejection must
        // leave v1 installed and the temporary folder empty.
        fausse.Sha256 = new string('0', 64);

        await Assert.ThrowsAsync<InvalidOperationException>(() => Installer(fausse));
        Assert.Empty(Directory.GetFiles(Chemins.Temporaire));
        Assert.Equal("v1", Fichier("Notes.exe"));
    }

    [Fact]
    public async Task LAnnulationArreteLeTelechargementAvantToutChangement()
    {
        await Installer(Notes("1.0.0", ("Notes.exe", "v1")));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            Applications.InstallerAsync(Notes("1.1.0", ("Notes.exe", "v2")), _ => { }, new CancellationToken(true)));
        Assert.Equal("v1", Fichier("Notes.exe"));
    }

    [Fact]
    public async Task UnCheminQuiSortDeSonDossierEstRefuse()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Installer(Notes("1.0.0", ("Notes.exe", "v1"), ("../Dehors.txt", "x"))));
        Assert.StartsWith("L'archive contient un chemin sortant du dossier d'installation", ex.Message);
        Assert.False(File.Exists(Path.Combine(Chemins.Applications, "Dehors.txt")));

        var ailleurs = Notes("1.0.0", ("Notes.exe", "v1"));
        ailleurs.Dossier = "../Dehors";
        ex = await Assert.ThrowsAsync<InvalidOperationException>(() => Installer(ailleurs));
        Assert.StartsWith("Le catalogue désigne un chemin hors du dossier prévu", ex.Message);
        Assert.False(Directory.Exists(Path.Combine(Chemins.Racine, "Dehors")));
    }
}
