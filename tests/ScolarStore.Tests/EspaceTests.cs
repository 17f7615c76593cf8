/*
 * Tests the space report and the emptying of areas.
 */
using ScolarStore.Services;

namespace ScolarStore.Tests;

public class EspaceTests : TestMagasin
{
    [Fact]
    public async Task MesureLeStockageDuSupport()
    {
        await Installer(Notes("1.0.0", ("Notes.exe", "v1"), ("notes.db", "cahier")));
        await Installer(Notes("1.1.0", ("Notes.exe", "v2"), ("notes.db", "")));
        ServiceSauvegarde.Sauvegarder(Installee("Notes"), "");

        var etat = new ServiceEspace().Mesurer(Applications.Parcourir(null));

        Assert.Equal("version 1.1.0", Assert.Single(etat.Applications).Detail);
        Assert.Equal("version 1.0.0", Assert.Single(etat.Anciennes).Detail);
        Assert.Empty(etat.Corbeille);
        // After an update and one backup, the total is exactly the sum of the installed
        // application, the old version, the backup and the store itself.
        Assert.Equal(etat.Applications[0].Taille + etat.Anciennes[0].Taille + Assert.Single(etat.Sauvegardes).Taille
                     + etat.Magasin, etat.Total);
        Assert.True(etat.DisqueLibre > 0);
    }

    [Fact]
    public async Task VideLaCorbeilleEtRienDAutre()
    {
        await Installer(Notes("1.0.0", ("Notes.exe", "v1")));
        Applications.Desinstaller(Installee("Notes"));
        long poids = ServiceEspace.Poids(Chemins.Corbeille);

        // Vider returns the number of elements removed and the bytes freed. The bytes equal the
        // weight of the trash as measured just before.
        Assert.Equal((1, poids), new ServiceEspace().Vider("corbeille"));
        Assert.Empty(Directory.GetDirectories(Chemins.Corbeille));
        // Only the allowed areas can be emptied; the applications folder is refused with a fixed
        // message.
        var ex = Assert.Throws<InvalidOperationException>(() => new ServiceEspace().Vider("Applications"));
        Assert.Equal("Ce dossier ne peut pas être vidé depuis ici.", ex.Message);
    }
}
