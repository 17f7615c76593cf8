/*
 * Tests the inventory of installed applications, the guessing of the executable, uninstalling
 * through the trash, going back to an earlier version, and launching. Each test builds folders
 * under Chemins.Applications or installs packages through the TestMagasin helpers, then inspects
 * what ServiceApplications reports.
 */
namespace ScolarStore.Tests;

public class ApplicationsTests : TestMagasin
{
    /// <summary>
    /// Creates the application folder and fills each file with zero bytes of the given size. It
    /// creates subfolders first for paths such as "Manuel/Guide.pdf", and returns the folder's full
    /// path.
    /// </summary>
    static string Dossier(string nom, params (string Fichier, int Taille)[] fichiers)
    {
        var dossier = Directory.CreateDirectory(Path.Combine(Chemins.Applications, nom)).FullName;
        foreach (var (fichier, taille) in fichiers)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dossier, fichier))!);
            File.WriteAllBytes(Path.Combine(dossier, fichier), new byte[taille]);
        }
        return dossier;
    }

    [Fact]
    public void LInventaireDecritChaqueApplication()
    {
        var atlas = Dossier("atlas", ("Manuel/Guide.pdf", 10), ("cartes.db", 20));
        File.Copy(Path.Combine(Editeur, "applications", "atlas", "Atlas.exe"), Path.Combine(atlas, "Atlas.exe"));
        var catalogue = new Catalogue { Applications = [new ApplicationCatalogue { Id = "atlas", Nom = "Atlas" }] };

        var app = Assert.Single(Applications.Parcourir(catalogue));

        // The version 2.3.0 comes from the copied Atlas.exe. Connue is true because the catalogue
        // id "atlas" matches the folder.
        Assert.Equal(("atlas", "atlas", "2.3.0", true, false), (app.Id, app.Nom, app.Version, app.Connue, app.Ouvert));
        Assert.Equal("Guide.pdf", Assert.Single(app.Documents).Fichier);
        // Only cartes.db (20 bytes) counts as student data. The PDF manual and the executable do
        // not.
        Assert.Equal((1, 20L), (app.Donnees, app.TailleDonnees));
        Assert.StartsWith("data:image/x-icon;base64,", app.Icone);
        byte[] ico = Convert.FromBase64String(app.Icone!.Split(',')[1]);
        // These are ICO header bytes: one image at offset 4, and a width of 32 at offset 6.
        Assert.Equal((1, 32), (ico[4], ico[6]));
    }

    [Fact]
    public void SansMarqueurLExecutableSeDevine()
    {
        // The expected results show the rules. In Dessin, dessin.exe wins over the larger
        // outil.exe. In Carte, setup.exe is passed over for outil.exe, which is larger than
        // aide.exe. In Jeu, uninstall.exe is kept. Vide and _partage yield no application, and the
        // results come in alphabetical order.
        Dossier("Dessin", ("setup.exe", 300), ("outil.exe", 200), ("dessin.exe", 10));
        Dossier("Carte", ("setup.exe", 300), ("aide.exe", 100), ("outil.exe", 200));
        Dossier("Jeu", ("setup.exe", 100), ("uninstall.exe", 300));
        Dossier("Vide", ("lisezmoi.txt", 10));
        Dossier("_partage", ("partage.exe", 10));

        var exes = Applications.Parcourir(null).Select(a => a.Dossier + "/" + Path.GetFileName(a.Exe));

        Assert.Equal(["Carte/outil.exe", "Dessin/dessin.exe", "Jeu/uninstall.exe"], exes);
    }

    [Fact]
    public async Task LaDesinstallationPasseParLaCorbeille()
    {
        await Installer(Notes("1.0.0", ("Notes.exe", "v1")));

        string arrivee = Applications.Desinstaller(Installee("Notes"));

        // Uninstalling moves the whole folder into the trash under the same name, and the
        // application then disappears from the inventory.
        Assert.Equal(Path.Combine(Chemins.Corbeille, "Notes"), arrivee);
        Assert.True(File.Exists(Path.Combine(arrivee, "Notes.exe")));
        Assert.Empty(Applications.Parcourir(null));
    }

    [Fact]
    public async Task RevientAUneVersionPrecedente()
    {
        await Installer(Notes("1.0.0", ("Notes.exe", "v1"), ("bin/calcul.dll", "l1")));
        await Installer(Notes("1.1.0", ("Notes.exe", "v2"), ("bin/calcul.dll", "l2")));

        Applications.RevenirA(Installee("Notes"), "1.0.0");

        var app = Installee("Notes");
        Assert.Equal("1.0.0", app.Version);
        Assert.Equal("v1", File.ReadAllText(app.Exe));
        Assert.Equal("l1", File.ReadAllText(Path.Combine(DossierNotes, "bin", "calcul.dll")));
        // Going back moves the current 1.1.0 aside into Ancien/Notes/1.1.0. Asking for a version
        // that was never installed throws.
        Assert.Equal("v2", File.ReadAllText(Path.Combine(Chemins.Ancien, "Notes", "1.1.0", "Notes.exe")));
        Assert.Throws<InvalidOperationException>(() => Applications.RevenirA(app, "0.1.0"));
    }

    [Fact]
    public async Task LeLancementDemarreLExecutableDansSonDossier()
    {
        // The executable is a shell script, so this test needs a Unix-like host. It runs in the
        // application folder, which is why lance.txt is expected there.
        await Installer(Notes("1.0.0", ("Notes.exe", "#!/bin/sh\necho ouvert > lance.txt\n")));

        Applications.Lancer(Installee("Notes"));

        string lance = Path.Combine(DossierNotes, "lance.txt");
        // Polls up to 50 times 100 ms, five seconds in all, because the started process runs
        // independently of the test.
        for (int i = 0; i < 50 && !File.Exists(lance); i++) await Task.Delay(100);
        Assert.True(File.Exists(lance));
    }
}
