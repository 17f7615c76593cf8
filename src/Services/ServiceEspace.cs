/*
 * Measures the space used by installed applications, the trash, old versions, backups, and the
 * store's own data and executable, then sums them and reads free and total space from the drive
 * holding the installation root. It can also empty the trash or the old-versions folder. Mesurer
 * builds each list through Contenu or ContenuAnciennes, which size folders with Poids and files
 * with FichierSeul. Read failures turn into zero or a shorter list instead of an exception. Vider
 * reuses Poids before and after deleting to report the bytes freed.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace ScolarStore.Services;

/// <summary>
/// Espace de stockage du magasin, relevé sur le disque où il est installé : les applications, la corbeille,
/// les versions anciennes, les sauvegardes, les données du magasin et le reste libre. Un dossier inaccessible
/// est ignoré, pas fatal.
/// </summary>
public sealed class ServiceEspace
{
    /// <summary>
    /// One displayed row: a name, its path, a size in bytes and a short free-text detail.
    /// </summary>
    public sealed class LigneEspace
    {
        [JsonPropertyName("nom")]    public string Nom    { get; set; } = "";
        [JsonPropertyName("chemin")] public string Chemin { get; set; } = "";
        [JsonPropertyName("taille")] public long Taille { get; set; }
        [JsonPropertyName("detail")] public string Detail { get; set; } = "";
    }

    /// <summary>
    /// Sizes are in bytes. Total covers the four lists plus Magasin, while the disk fields come
    /// from the drive itself and stay 0 if it cannot be queried.
    /// </summary>
    public sealed class Etat
    {
        [JsonPropertyName("total")] public long Total { get; set; }
        [JsonPropertyName("magasin")] public long Magasin { get; set; }
        [JsonPropertyName("disqueLibre")] public long DisqueLibre { get; set; }
        [JsonPropertyName("disqueTotal")] public long DisqueTotal { get; set; }
        [JsonPropertyName("applications")] public List<LigneEspace> Applications { get; set; } = [];
        [JsonPropertyName("corbeille")] public List<LigneEspace> Corbeille { get; set; } = [];
        [JsonPropertyName("anciennes")] public List<LigneEspace> Anciennes { get; set; } = [];
        [JsonPropertyName("sauvegardes")] public List<LigneEspace> Sauvegardes { get; set; } = [];
        [JsonPropertyName("support")] public string Support { get; set; } = "";
    }

    public Etat Mesurer(List<ApplicationInstallee> installees)
    {
        var etat = new Etat();

        // Installed applications are copied as given, using the size the caller supplies rather
        // than one measured here.
        foreach (var a in installees)
        {
            etat.Applications.Add(new LigneEspace
            {
                Nom = a.Nom, Chemin = a.Chemin, Taille = a.Taille,
                Detail = string.IsNullOrEmpty(a.Version) ? "" : "version " + a.Version,
            });
        }

        etat.Corbeille = Contenu(Chemins.Corbeille, "supprimée");
        etat.Anciennes = ContenuAnciennes();
        // Backups are counted as the files directly in the folder, not its subfolders, each dated
        // by its last write time.
        etat.Sauvegardes = Contenu(ServiceSauvegarde.DossierParDefaut, "", fichiers: true);

        // The store's own footprint is its data folder plus the running executable file alone, not
        // the folder that contains it.
        etat.Magasin = Poids(Chemins.Donnees) + FichierSeul(Environment.ProcessPath);

        etat.Total = etat.Applications.Sum(l => l.Taille)
                   + etat.Corbeille.Sum(l => l.Taille) + etat.Anciennes.Sum(l => l.Taille)
                   + etat.Sauvegardes.Sum(l => l.Taille) + etat.Magasin;

        try
        {
            // The root of the installation path selects the drive; a null root falls back to C:.
            var disque = new DriveInfo(Path.GetPathRoot(Chemins.Racine) ?? @"C:\");
            etat.DisqueLibre = disque.AvailableFreeSpace;
            etat.DisqueTotal = disque.TotalSize;
            // Drive types other than the three listed leave Support empty.
            etat.Support = disque.DriveType switch
            {
                DriveType.Removable => "support amovible",
                DriveType.Network => "lecteur réseau",
                DriveType.Fixed => "disque du poste",
                _ => "",
            };
        }
        catch { /* disque non interrogeable : les chiffres de dossiers restent affichés */ }

        return etat;
    }

    /// <summary>
    /// In folder mode each subfolder is one row, sized recursively and given the shared detail
    /// text; in file mode each top-level file is one row. Rows found before an error are kept, and
    /// the result is sorted largest first.
    /// </summary>
    static List<LigneEspace> Contenu(string racine, string detail, bool fichiers = false)
    {
        var liste = new List<LigneEspace>();
        try
        {
            if (!Directory.Exists(racine)) return liste;
            if (fichiers)
            {
                foreach (var f in Directory.EnumerateFiles(racine))
                    liste.Add(new LigneEspace { Nom = Path.GetFileName(f), Chemin = f,
                        Taille = FichierSeul(f), Detail = File.GetLastWriteTime(f).ToString("dd/MM/yyyy") });
            }
            else
            {
                foreach (var d in Directory.EnumerateDirectories(racine))
                    liste.Add(new LigneEspace { Nom = Path.GetFileName(d), Chemin = d,
                        Taille = Poids(d), Detail = detail });
            }
        }
        catch { /* dossier illisible : vu vide */ }
        return liste.OrderByDescending(l => l.Taille).ToList();
    }

    static List<LigneEspace> ContenuAnciennes()
    {
        var liste = new List<LigneEspace>();
        try
        {
            if (!Directory.Exists(Chemins.Ancien)) return liste;
            foreach (var app in Directory.EnumerateDirectories(Chemins.Ancien))
            {
                // The number of version subfolders sets the detail: none gives an empty text, one
                // gives that folder's name, and three gives '3 versions'.
                var versions = Directory.GetDirectories(app);
                liste.Add(new LigneEspace
                {
                    Nom = Path.GetFileName(app), Chemin = app, Taille = Poids(app),
                    Detail = versions.Length switch
                    {
                        0 => "",
                        1 => "version " + Path.GetFileName(versions[0]),
                        _ => versions.Length + " versions",
                    },
                });
            }
        }
        catch { }
        return liste.OrderByDescending(l => l.Taille).ToList();
    }

    /// <summary>Poids d'un dossier et de tous ses sous-dossiers ; les éléments inaccessibles sont ignorés.</summary>
    public static long Poids(string dossier)
    {
        // A file that disappears during the walk counts as 0 through FichierSeul, while any other
        // failure makes the whole total 0.
        try
        {
            if (!Directory.Exists(dossier)) return 0;
            long total = 0;
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
            foreach (var f in Directory.EnumerateFiles(dossier, "*", options))
                total += FichierSeul(f);
            return total;
        }
        catch { return 0; }
    }

    static long FichierSeul(string? chemin)
    {
        // Null, empty or missing paths give 0, which also covers a null Environment.ProcessPath.
        try { return string.IsNullOrEmpty(chemin) || !File.Exists(chemin) ? 0 : new FileInfo(chemin).Length; }
        catch { return 0; }
    }

    /// <summary>
    /// Vide un dossier sans toucher au magasin ni aux applications : la corbeille ou les versions anciennes.
    /// Retourne (supprimées, octets libérés).
    /// </summary>
    public (int Elements, long Octets) Vider(string quoi)
    {
        // Only the two named folders can be emptied; any other value throws before anything is
        // touched.
        string racine = quoi switch
        {
            "corbeille" => Chemins.Corbeille,
            "anciennes" => Chemins.Ancien,
            _ => throw new InvalidOperationException("Ce dossier ne peut pas être vidé depuis ici."),
        };
        if (!Directory.Exists(racine)) return (0, 0);

        long avant = Poids(racine);
        int elements = 0;
        // The list is built first so deletions do not disturb the enumeration. Only subfolders are
        // deleted, and loose files in the root stay.
        foreach (var d in Directory.EnumerateDirectories(racine).ToList())
        {
            try { Directory.Delete(d, recursive: true); elements++; }
            catch { /* un dossier encore ouvert est laissé tranquille */ }
        }
        // Freed bytes are the difference between the two measurements. For example, 300 MB before
        // with a locked 50 MB folder left behind gives 250 MB freed, and the element count
        // excludes the locked folder.
        return (elements, avant - Poids(racine));
    }
}
