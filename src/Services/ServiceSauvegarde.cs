using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace ScolarStore.Services;

/// <summary>
/// Sauvegarde et restauration des données d'une application (tout ce que
/// l'application a créé chez vous).
///
/// Tout se passe en local : le dossier de sauvegarde peut être celui proposé
/// par défaut, ou celui que vous choisissez vous-même.
/// </summary>
public sealed class ServiceSauvegarde
{
    /// <summary>Dossier proposé par défaut pour les sauvegardes.</summary>
    public static string DossierParDefaut => Path.Combine(Chemins.Racine, "Sauvegardes");

    /// <summary>
    /// Les fichiers qu'on peut considérer comme les données de l'utilisateur
    /// dans le dossier de l'application.
    /// </summary>
    public static List<string> FichiersDonnees(ApplicationInstallee app)
    {
        var resultat = new List<string>();
        // A missing app folder gives an empty list, which Sauvegarder turns into an error.
        if (!Directory.Exists(app.Chemin)) return resultat;

        var racine = app.Chemin;
        var date = DateInstallation(app.Chemin);
        // Scanning stops at six levels deep, and folders that can't be read are skipped instead of
        // failing the whole listing. Hidden and system files are data too.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            MaxRecursionDepth = 6,
            IgnoreInaccessible = true,
            AttributesToSkip = 0,
        };

        foreach (var fichier in Directory.EnumerateFiles(racine, "*", options))
        {
            // Le marqueur de Scolar Store n'est pas une donnée de l'application.
            if (Path.GetFileName(fichier) == ".scolar-store.json") continue;
            if (!ServiceApplications.EstDonneeUtilisateur(fichier, date)) continue;
            // Paths are kept relative to the app folder so they can be joined to it again or
            // rebuilt under the drawer folder.
            resultat.Add(Path.GetRelativePath(racine, fichier));
        }

        resultat.Sort(StringComparer.CurrentCultureIgnoreCase);
        return resultat;
    }

    /// <summary>Poids total de ces fichiers.</summary>
    public static long Poids(ApplicationInstallee app, IEnumerable<string> relatifs)
    {
        long poids = 0;
        foreach (var relatif in relatifs)
        {
            // Files that have disappeared or can't be read count as zero bytes.
            try { poids += new FileInfo(Path.Combine(app.Chemin, relatif)).Length; }
            catch { }
        }
        return poids;
    }

    /// <summary>
    /// Crée l'archive de sauvegarde pour cette application.
    /// </summary>
    public static string Sauvegarder(ApplicationInstallee app, string dossierDestination)
    {
        var fichiers = FichiersDonnees(app);
        if (fichiers.Count == 0)
            throw new InvalidOperationException(app.Nom + " n'a produit aucune donnée à sauvegarder pour l'instant.");

        var destination = string.IsNullOrWhiteSpace(dossierDestination) ? DossierParDefaut : dossierDestination;
        Directory.CreateDirectory(destination);

        // The name only goes down to the minute, so a second backup in the same minute replaces
        // the first (FileMode.Create).
        string horodatage = DateTime.Now.ToString("yyyy-MM-dd-HHmm");
        string nom = $"{NomSur(app.Dossier)}-donnees-{horodatage}.zip";
        string archive = Path.Combine(destination, nom);

        using (var flux = new FileStream(archive, FileMode.Create))
        using (var zip = new ZipArchive(flux, ZipArchiveMode.Create))
        {
            foreach (var relatif in fichiers)
            {
                string complet = Path.Combine(app.Chemin, relatif);
                // A file deleted since the listing is skipped, but the notice still counts it in
                // Fichiers.
                if (!File.Exists(complet)) continue;
                // Entry names use forward slashes, so "notes\cm1.txt" is stored as
                // "notes/cm1.txt".
                zip.CreateEntryFromFile(complet, relatif.Replace('\\', '/'));
            }

            // Une notice pour reconnaître ces fichiers en les voyant ailleurs.
            var etiquette = new Etiquette
            {
                Application = app.Nom,
                Dossier = app.Dossier,
                Version = app.Version,
                Faite_le = DateTime.Now.ToString("o"),
                Fichiers = fichiers.Count,
            };
            // Restaurer refuses any archive that lacks this entry.
            var notice = zip.CreateEntry("sauvegarde-scolar-store.json");
            using var ecriture = new StreamWriter(notice.Open());
            ecriture.Write(JsonSerializer.Serialize(etiquette, new JsonSerializerOptions { WriteIndented = true }));
        }

        return archive;
    }

    /// <summary>
    /// Remet les données d'une sauvegarde dans l'application.
    /// Avant d'écrire, on met de côté les données en place.
    /// </summary>
    public static (int restaures, string? tiroir) Restaurer(ApplicationInstallee app, string archive)
    {
        if (!File.Exists(archive))
            throw new InvalidOperationException("Cette archive de sauvegarde est introuvable.");

        using var zip = ZipFile.OpenRead(archive);
        if (!zip.Entries.Any(e => e.FullName == "sauvegarde-scolar-store.json"))
            throw new InvalidOperationException("Cette archive n'est pas une sauvegarde produite par Scolar Store.");

        // Les données actuelles partent d'abord à l'abri.
        string? tiroir = null;
        // Current data is copied aside before anything is overwritten. Copies that fail are
        // dropped silently, so the drawer can be incomplete. tiroir stays null when there is
        // nothing to copy.
        var actuelles = FichiersDonnees(app);
        if (actuelles.Count > 0)
        {
            tiroir = Path.Combine(Chemins.Ancien, app.Dossier,
                                  "donnees-remplacees-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            Directory.CreateDirectory(tiroir);
            foreach (var relatif in actuelles)
            {
                string source = Path.Combine(app.Chemin, relatif);
                string copie = Path.Combine(tiroir, relatif);
                Directory.CreateDirectory(Path.GetDirectoryName(copie)!);
                try { File.Copy(source, copie, overwrite: true); }
                catch { /* un fichier verrouillé ne doit pas bloquer la restauration */ }
            }
        }

        // Limite d'extraction : on n'écrit que dans le dossier de l'application.
        string racine = Path.GetFullPath(app.Chemin);
        // The trailing separator stops a sibling folder such as "C:\Apps\Jeu2" from passing as
        // inside "C:\Apps\Jeu".
        string prefixe = Path.TrimEndingDirectorySeparator(racine) + Path.DirectorySeparatorChar;
        int restaures = 0;
        // Only files in the archive are written. Current files that aren't in it stay where they
        // are.
        foreach (var entree in zip.Entries)
        {
            if (string.IsNullOrEmpty(entree.Name)) continue; // dossier seul
            if (entree.FullName == "sauvegarde-scolar-store.json") continue;

            string destination = Path.GetFullPath(Path.Combine(racine, entree.FullName));
            // Entries that resolve outside the folder, such as "../x.txt", are skipped and not
            // counted.
            if (!destination.StartsWith(prefixe, StringComparison.OrdinalIgnoreCase)) continue; // zip-slip

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            entree.ExtractToFile(destination, overwrite: true);
            restaures++;
        }

        return (restaures, tiroir);
    }

    /// <summary>Les sauvegardes déjà faites pour cette application.</summary>
    public static List<DocumentInstalle> SauvegardesExistantes(string dossierApp)
    {
        var resultat = new List<DocumentInstalle>();
        try
        {
            if (!Directory.Exists(DossierParDefaut)) return resultat;
            // Only the default folder is searched, so archives saved to a folder the user picked
            // are not listed.
            foreach (var fichier in Directory.EnumerateFiles(DossierParDefaut, NomSur(dossierApp) + "-donnees-*.zip"))
            {
                resultat.Add(new DocumentInstalle
                {
                    Nom = Path.GetFileNameWithoutExtension(fichier),
                    Fichier = Path.GetFileName(fichier),
                    Chemin = fichier,
                    Taille = new FileInfo(fichier).Length,
                });
            }
        }
        catch { }
        // The timestamp has a fixed width, so descending ordinal order puts the newest first:
        // "-1405" comes before "-0930" on the same day. A listing error returns whatever was
        // gathered so far.
        return resultat
            .OrderByDescending(d => d.Fichier, StringComparer.Ordinal)
            .ToList();
    }

    // --------------------------------------------------------------------

    private static DateTime? DateInstallation(string dossier)
    {
        try
        {
            string marqueur = Path.Combine(dossier, ".scolar-store.json");
            // A missing marker, or a date that can't be parsed, gives null.
            if (!File.Exists(marqueur)) return null;
            var m = JsonSerializer.Deserialize<Marqueur>(File.ReadAllText(marqueur), ServiceReseau.Json);
            if (m is null || !DateTime.TryParse(m.InstalleLe, null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var parsee)) return null;
            // RoundtripKind keeps any offset or "Z" written in the text, and the result is
            // converted to UTC.
            return parsee.ToUniversalTime();
        }
        catch { return null; }
    }

    /// <summary>Nom sûr pour un nom de fichier.</summary>
    private static string NomSur(string nom)
    {
        // For example, "CM1:CM2" becomes "CM1-CM2". Outer spaces are trimmed after the
        // replacement.
        foreach (var c in Path.GetInvalidFileNameChars()) nom = nom.Replace(c, '-');
        return nom.Trim();
    }

    private sealed class Etiquette
    {
        public string Application { get; set; } = "";
        public string Dossier { get; set; } = "";
        public string Version { get; set; } = "";
        public string Faite_le { get; set; } = "";
        public int Fichiers { get; set; }
    }
}
