using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using ScolarStore.Services;

// Les tests partagent les dossiers du magasin, sous Chemins.Racine : un à la fois.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScolarStore.Tests;

/// <summary>
/// Base des tests : un magasin vide avant chaque test, et de quoi servir une archive faite par le test.
/// </summary>
public abstract class TestMagasin : IDisposable
{
    readonly HttpListener serveur = new();
    byte[] archiveServie = [];

    protected TestMagasin()
    {
        foreach (var dossier in new[] { Chemins.Applications, Chemins.Corbeille, Chemins.Ancien, Chemins.Temporaire,
                     Chemins.Donnees, ServiceSauvegarde.DossierParDefaut })
            if (Directory.Exists(dossier)) Directory.Delete(dossier, recursive: true);

        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        serveur.Prefixes.Add(Url);
        serveur.Start();
        _ = Task.Run(async () =>
        {
            while (serveur.IsListening)
            {
                var requete = await serveur.GetContextAsync();
                await requete.Response.OutputStream.WriteAsync(archiveServie);
                requete.Response.Close();
            }
        });
    }

    /// <summary>Adresse où le test sert son archive.</summary>
    protected string Url { get; }

    protected readonly ServiceApplications Applications = new();

    /// <summary>La fiche de Notes dans cette version, son archive servie par le test.</summary>
    protected ApplicationCatalogue Notes(string version, params (string Nom, string Contenu)[] fichiers)
    {
        using var flux = new MemoryStream();
        using (var zip = new ZipArchive(flux, ZipArchiveMode.Create))
            foreach (var (nom, contenu) in fichiers)
            {
                var entree = zip.CreateEntry(nom);
                entree.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using var ecriture = new StreamWriter(entree.Open());
                ecriture.Write(contenu);
            }
        archiveServie = flux.ToArray();
        return new ApplicationCatalogue
        {
            Id = "notes", Nom = "Notes", Version = version, Dossier = "Notes", Exe = "Notes.exe", Url = Url + "notes.zip",
            Taille = archiveServie.Length, Sha256 = Convert.ToHexString(SHA256.HashData(archiveServie)),
        };
    }

    protected Task<ServiceApplications.ResultatInstallation> Installer(ApplicationCatalogue app) =>
        Applications.InstallerAsync(app, _ => { });

    protected ApplicationInstallee Installee(string dossier) =>
        Applications.Parcourir(null).Single(a => a.Dossier == dossier);

    protected static string DossierNotes => Path.Combine(Chemins.Applications, "Notes");

    /// <summary>Le serveur de remplacement de l'éditeur (stubs/editeur), que .ci/run démarre.</summary>
    protected static string Editeur
    {
        get
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(d.FullName, "stubs", "editeur"))) d = d.Parent!;
            return Path.Combine(d.FullName, "stubs", "editeur");
        }
    }

    public void Dispose() => serveur.Close();
}
