/*
 * Tests backing up and restoring student data, choosing which files count as data, and refusing
 * archives that the store did not produce.
 */
using System.IO.Compression;
using ScolarStore.Services;

namespace ScolarStore.Tests;

public class SauvegardeTests : TestMagasin
{
    static string Base => Path.Combine(DossierNotes, "notes.db");

    [Fact]
    public async Task SauvegardeEtRestaureLesDonneesDeLEleve()
    {
        await Installer(Notes("1.0.0", ("Notes.exe", "v1"), ("notes.db", "")));
        // The database is changed so that the backup captures "cahier" rather than the packaged
        // content.
        File.WriteAllText(Base, "cahier");

        // An empty folder argument uses the default location, where SauvegardesExistantes finds
        // the archive.
        string archive = ServiceSauvegarde.Sauvegarder(Installee("Notes"), "");
        Assert.Equal(archive, Assert.Single(ServiceSauvegarde.SauvegardesExistantes("Notes")).Chemin);

        File.WriteAllText(Base, "remplacé");
        var (restaures, tiroir) = ServiceSauvegarde.Restaurer(Installee("Notes"), archive);

        Assert.Equal(1, restaures);
        Assert.Equal("cahier", File.ReadAllText(Base));
        // Restoring moves the replaced data into a separate folder instead of deleting it.
        Assert.Equal("remplacé", File.ReadAllText(Path.Combine(tiroir!, "notes.db")));
    }

    [Fact]
    public async Task LesDonneesSontLesBasesEtCeQuiAChangePlusDUneMinuteApresLInstallation()
    {
        await Installer(Notes("1.0.0", ("Notes.exe", "v1"), ("notes.db", ""), ("aide.txt", "a"), ("cours.txt", "c")));
        // Times are set relative to the install that just happened. aide.txt, at 30 seconds, stays
        // package content. cours.txt, at 2 minutes, counts as data, as does notes.db.
        File.SetLastWriteTimeUtc(Path.Combine(DossierNotes, "aide.txt"), DateTime.UtcNow.AddSeconds(30));
        File.SetLastWriteTimeUtc(Path.Combine(DossierNotes, "cours.txt"), DateTime.UtcNow.AddMinutes(2));

        Assert.Equal(["cours.txt", "notes.db"], ServiceSauvegarde.FichiersDonnees(Installee("Notes")));
    }

    [Fact]
    public async Task UneArchiveQuiNEstPasUneSauvegardeEstRefusee()
    {
        await Installer(Notes("1.0.0", ("Notes.exe", "v1"), ("notes.db", "cahier")));
        string autre = Path.Combine(Chemins.Temporaire, "autre.zip");
        // A zip with a notes.db entry that the store did not produce must be refused, and the
        // existing data must stay untouched.
        using (var zip = ZipFile.Open(autre, ZipArchiveMode.Create)) zip.CreateEntry("notes.db");

        var ex = Assert.Throws<InvalidOperationException>(() => ServiceSauvegarde.Restaurer(Installee("Notes"), autre));

        Assert.Equal("Cette archive n'est pas une sauvegarde produite par Scolar Store.", ex.Message);
        Assert.Equal("cahier", File.ReadAllText(Base));
    }
}
