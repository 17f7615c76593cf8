using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using ScolarStore.Models;

namespace ScolarStore.Services;

/// <summary>
/// Inventaire, installation, mise à jour et désinstallation des applications.
///
/// Convention d'installation : chaque application est installée telle que son archive
/// l'a livrée, dans <c>Applications\&lt;Dossier&gt;</c>. Un marqueur
/// <c>.scolar-store.json</c> est posé à la racine de ce dossier ; il dit de quelle
/// application il s'agit. À défaut de marqueur (application installée à la main),
/// l'exécutable se devine au nom du dossier.
/// </summary>
public sealed class ServiceApplications
{
    /// <summary>Inventaire des applications présentes sur le support.</summary>
    public List<ApplicationInstallee> Parcourir(Catalogue? catalogue)
    {
        var trouvees = new List<ApplicationInstallee>();
        if (!Directory.Exists(Chemins.Applications))
            return trouvees;

        foreach (var dossier in Directory.EnumerateDirectories(Chemins.Applications))
        {
            string nomDossier = Path.GetFileName(dossier);
            // Folders whose name starts with '_' or '.' are skipped, so they never show up as
            // applications.
            if (nomDossier.StartsWith('_') || nomDossier.StartsWith('.'))
                continue;

            ApplicationInstallee? app = Examiner(dossier, nomDossier, catalogue);
            if (app is not null) trouvees.Add(app);
        }

        // The sort is case-insensitive in the current culture, so "atlas" and "Atlas" sit
        // together.
        return trouvees.OrderBy(a => a.Nom, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private ApplicationInstallee? Examiner(string dossier, string nomDossier, Catalogue? catalogue)
    {
        Marqueur? marqueur = LireMarqueur(dossier);

        string? exe = null;
        if (marqueur is not null && !string.IsNullOrEmpty(marqueur.Exe))
        {
            // The marker's executable is used only if it still exists. Otherwise the name-based
            // guess below takes over.
            string deMarqueur = Path.Combine(dossier, marqueur.Exe);
            if (File.Exists(deMarqueur)) exe = deMarqueur;
        }
        exe ??= DevinerExecutable(dossier, nomDossier);
        if (exe is null) return null;   // rien d'exécutable : ce n'est ni une application ni un dossier du support

        string id = marqueur?.Id ?? "";
        // Without a marker id, the first catalogue entry whose folder or name matches the folder
        // name wins, ignoring case. No match leaves the id empty, and the application counts as
        // unknown.
        if (string.IsNullOrEmpty(id) && catalogue is not null)
        {
            id = catalogue.Applications
                .FirstOrDefault(a => string.Equals(a.Dossier, nomDossier, StringComparison.OrdinalIgnoreCase)
                                  || string.Equals(a.Nom, nomDossier, StringComparison.OrdinalIgnoreCase))?.Id ?? "";
        }

        string version = marqueur?.Version ?? "";
        // Without a version in the marker, the executable's own version resource is used, which
        // may also be empty.
        if (string.IsNullOrEmpty(version)) version = VersionDuFichier(exe);

        var app = new ApplicationInstallee
        {
            Id       = id,
            Nom      = marqueur?.Nom is { Length: > 0 } nom ? nom : nomDossier,
            Version  = version,
            Dossier  = nomDossier,
            Chemin   = dossier,
            Exe      = exe,
            Icone    = ServiceIcones.DepuisExecutable(exe, 96),
            Connue   = !string.IsNullOrEmpty(id),
            Taille   = TailleDossier(dossier),
            Documents = ChercherDocuments(dossier),
            Ouvert   = EstOuvert(exe)
        };
        app.VersionsPrecedentes = VersionsPrecedentes(app);
        var donnees = ServiceSauvegarde.FichiersDonnees(app);
        app.Donnees     = donnees.Count;
        app.TailleDonnees = ServiceSauvegarde.Poids(app, donnees);
        app.Sauvegardes = ServiceSauvegarde.SauvegardesExistantes(app.Dossier).Count;
        return app;
    }

    /// <summary>Noms de dossiers qui contiennent les manuels, par ordre de recherche.</summary>
    private static readonly string[] DossiersManuels = ["Manuel", "Manuels"];

    /// <summary>
    /// Les manuels d'une application installée : les PDF de son dossier <c>Manuel&#160;/
    /// Manuels</c>. Non récursif, et borné, pour le cas où quelqu'un y aurait rangé
    /// une bibliothèque.
    /// </summary>
    private static List<DocumentInstalle> ChercherDocuments(string dossier)
    {
        var documents = new List<DocumentInstalle>();
        try
        {
            // "Manuel" is tried before "Manuels", and only the first folder that exists is read.
            string? manuel = DossiersManuels
                .Select(nom => Path.Combine(dossier, nom))
                .FirstOrDefault(Directory.Exists);
            if (manuel is null) return documents;

            var options = new EnumerationOptions
            {
                RecurseSubdirectories = false,
                IgnoreInaccessible    = true,
                AttributesToSkip      = FileAttributes.Hidden | FileAttributes.System
            };
            foreach (string fichier in Directory.EnumerateFiles(manuel, "*.pdf", options))
            {
                documents.Add(new DocumentInstalle
                {
                    Nom     = Path.GetFileNameWithoutExtension(fichier),
                    Fichier = Path.GetFileName(fichier),
                    Chemin  = fichier,
                    Taille  = SafeLongueur(fichier)
                });
                // The cap applies before sorting, so which twelve files are kept depends on
                // enumeration order, not on name.
                if (documents.Count >= 12) break;   // un manuel, pas une bibliothèque
            }
        }
        catch { /* l'application n'en aura pas, voilà tout */ }
        return documents.OrderBy(d => d.Nom, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Une application est ouverte si son exécutable est verrouillé en écriture — Windows
    /// refuse alors de supprimer les fichiers qu'elle utilise.
    /// </summary>
    private static bool EstOuvert(string exe)
    {
        try
        {
            // An exclusive read open fails with an IOException while another process holds the
            // file.
            using var fs = new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.None);
            return false;
        }
        // Un accès refusé (antivirus, contrôle d'accès sur un support réseau) ne signifie
        // pas que l'application est ouverte.
        catch (IOException) { return true; }
        catch { return false; }
    }

    private static long SafeLongueur(string fichier)
    {
        try { return new FileInfo(fichier).Length; }
        catch { return 0; }
    }

    private static Marqueur? LireMarqueur(string dossier)
    {
        try
        {
            string chemin = Path.Combine(dossier, ".scolar-store.json");
            if (!File.Exists(chemin)) return null;
            string texte = File.ReadAllText(chemin);
            return JsonSerializer.Deserialize<Marqueur>(texte, ServiceReseau.Json);
        }
        catch { return null; }
    }

    /// <summary>
    /// L'exécutable d'une application, à défaut de marqueur. On écarte les utilitaires
    /// (désinstalleurs, assistants), on préfère l'exécutable qui porte le nom du dossier,
    /// sinon le plus gros — l'application elle-même est presque toujours le plus gros exe
    /// du lot, à côté des DLL de support.
    /// </summary>
    private static string? DevinerExecutable(string dossier, string nomDossier)
    {
        List<string> exes;
        try
        {
            exes = Directory.EnumerateFiles(dossier, "*.exe", SearchOption.TopDirectoryOnly).ToList();
        }
        catch { return null; }
        if (exes.Count == 0) return null;

        string cible = Normaliser(nomDossier);
        // A name match wins even when that name contains an excluded word.
        string? parNom = exes.FirstOrDefault(e => Normaliser(Path.GetFileNameWithoutExtension(e)) == cible);
        if (parNom is not null) return parNom;

        var plausibles = exes.Where(e => !MotsExclus.Any(m =>
            Path.GetFileNameWithoutExtension(e).Contains(m, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // If every executable carries an excluded word, all of them are candidates again, so a
        // folder with any exe always yields one.
        if (plausibles.Count == 0) plausibles = exes;

        return plausibles.OrderByDescending(e => new FileInfo(e).Length).First();
    }

    private static readonly string[] MotsExclus =
        ["unins", "setup", "install", "updater", "update", "helper", "crash", "vcredist", "dotnet", "redist", "launcher.tmp"];

    /// <summary>Nom réduit à ses lettres et chiffres en minuscules, pour comparer "Recif - Notes" et "recifnotes".</summary>
    internal static string Normaliser(string s) =>
        new string(s.ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private static string VersionDuFichier(string exe)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(exe);
            // ProductVersion is preferred, and FileVersion is used only when ProductVersion is
            // null.
            string v = info.ProductVersion ?? info.FileVersion ?? "";
            if (string.IsNullOrWhiteSpace(v)) return "";
            // Visual Studio suffixe souvent de +<empreinte du dépôt git>.
            v = v.Split('+', ' ')[0];
            // Normalise sans inventer : on garde les trois premiers éléments quand ils existent.
            var parties = v.Split('.');
            return parties.Length >= 3 ? $"{parties[0]}.{parties[1]}.{parties[2]}" : v;
        }
        catch { return ""; }
    }

    private static long TailleDossier(string dossier)
    {
        try
        {
            long total = 0;
            foreach (string f in Directory.EnumerateFiles(dossier, "*", SearchOption.AllDirectories))
            {
                // A file that cannot be measured counts as zero. The total is a lower bound.
                try { total += new FileInfo(f).Length; }
                catch { /* fichier verrouillé, on compte le reste */ }
            }
            return total;
        }
        catch { return 0; }
    }

    /// <param name="jeton">Permet d'interrompre le téléchargement.</param>
    public async Task<ResultatInstallation> InstallerAsync(
        ApplicationCatalogue app,
        Action<Progression> avancement,
        CancellationToken jeton = default)
    {
        Chemins.PreparerDossiers();
        // The folder name comes from the catalogue. If it contains ".." or is rooted, it is
        // refused here, before anything is downloaded or moved.
        string dossierCible = ExigerDans(Chemins.Applications, Path.Combine(Chemins.Applications,
            string.IsNullOrWhiteSpace(app.Dossier) ? app.Nom : app.Dossier));
        string temporaire = ExigerDans(Chemins.Temporaire,
            Path.Combine(Chemins.Temporaire, app.Id + "-" + app.Version + ".zip"));
        // The executable name from the catalogue must also stay inside the target folder, since it
        // is later combined with it for locking and aside moves.
        ExigerDans(dossierCible, Path.Combine(dossierCible, app.Exe));
        // This is decided before extraction creates the folder, so it reflects whether an
        // installation was already there.
        bool miseAJour = Directory.Exists(dossierCible);

        // Une application en cours d'utilisation ne se remplace pas fichier par fichier :
        // Windows refuse chaque fichier verrouillé et l'installation arrive à moitié.
        bool etaitEnCours = miseAJour && FichierVerrouille(dossierCible, app.Exe) is not null;

        // La version actuelle est mise de côté, pas écrasée : une livraison défectueuse
        // peut ainsi être annulée.
        string? versionPrecedente = null;
        string? dossierAncien = null;
        // Le moment où l'application a été installée localement : il sert à reconnaître
        // les fichiers produits par l'élève. Voir EstDonneeUtilisateur.
        DateTime? installeLe = null;
        var conserves = new List<string>();
        if (miseAJour)
        {
            // La version mise de côté porte le numéro de la version installée, pas celui
            // de la cible du catalogue.
            var marqueurAnterieur = LireMarqueur(dossierCible);
            // The marker stores local time with its offset ("o" format). Converting to UTC makes
            // it comparable with GetLastWriteTimeUtc in EstDonneeUtilisateur. A missing or
            // unreadable date leaves it null, and then only the extension rule protects files.
            if (marqueurAnterieur is not null
                && DateTime.TryParse(marqueurAnterieur.InstalleLe, null, DateTimeStyles.RoundtripKind, out var anterieur))
                installeLe = anterieur.ToUniversalTime();
            versionPrecedente = marqueurAnterieur?.Version;
            if (string.IsNullOrEmpty(versionPrecedente))
                versionPrecedente = VersionDuFichier(Path.Combine(dossierCible, app.Exe));
            // The fallback guarantees a non-empty folder name for the set-aside copy.
            if (string.IsNullOrEmpty(versionPrecedente)) versionPrecedente = "precedente";

            // The version comes from the marker or the file resource, so it is checked to keep the
            // set-aside folder under Chemins.Ancien.
            dossierAncien = ExigerDans(Chemins.Ancien,
                Path.Combine(Chemins.Ancien, Path.GetFileName(dossierCible), versionPrecedente));
        }

        // Downloading and checking the checksum happen before anything is moved. A failed or
        // cancelled download leaves the installed version untouched.
        avancement(new Progression(app.Id, 0, "Téléchargement…"));
        string empreinte = await TelechargerAsync(app.Url, temporaire, app.Taille,
            p => avancement(new Progression(app.Id, p, "Téléchargement…")), jeton).ConfigureAwait(false);

        avancement(new Progression(app.Id, 100, "Vérification de l'empreinte…"));
        // The comparison ignores case, and it is skipped entirely when the catalogue gives no
        // checksum.
        if (!string.IsNullOrEmpty(app.Sha256) && !string.Equals(empreinte, app.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            TenterSuppression(temporaire);
            throw new InvalidOperationException(
                "L'empreinte du fichier téléchargé ne correspond pas à celle annoncée par le catalogue. "
                + "Le téléchargement a été abandonné et le fichier supprimé.");
        }

        try
        {
            if (miseAJour && dossierAncien is not null)
            {
                avancement(new Progression(app.Id, 100, "Mise de côté de la version précédente…"));
                Directory.CreateDirectory(dossierAncien);
                // Only the main executable is moved here. Other files stay, and Extraire copies each
                // one it overwrites into this same folder first, or moves it there when locked.
                MettreDeCote(Path.Combine(dossierCible, app.Exe), dossierCible, dossierAncien);
            }

            avancement(new Progression(app.Id, 100, "Installation…"));
            Directory.CreateDirectory(dossierCible);
            // On a fresh install dossierAncien is null, so a locked file makes the extraction fail
            // instead of being moved aside.
            Extraire(temporaire, dossierCible, dossierAncien, installeLe, conserves);
        }
        catch (IOException e)
        {
            throw new InvalidOperationException(
                "L'installation a échoué : " + e.Message, e);
        }
        finally
        {
            // The archive is removed whether the extraction succeeded or not.
            TenterSuppression(temporaire);
        }

        // The new marker's install time becomes the reference that tells student files apart at
        // the next update.
        EcrireMarqueur(dossierCible, app);

        // L'icône peut avoir changé avec l'exécutable.
        string exeNouveau = Path.Combine(dossierCible, app.Exe);
        if (File.Exists(exeNouveau)) ServiceIcones.Oublier(exeNouveau);

        // On ne conserve que la dernière version écartée : le service n'a pas vocation
        // à devenir une collection d'installateurs, et le support n'est pas extensible.
        if (miseAJour) ElaguerAnciennes(Path.GetFileName(dossierCible), aConserver: 1);

        avancement(new Progression(app.Id, 100, "Terminé"));
        return new ResultatInstallation(
            miseAJour,
            etaitEnCours,
            versionPrecedente,
            dossierAncien is not null && Directory.Exists(dossierAncien) ? dossierAncien : null,
            conserves);
    }

    /// <summary>
    /// Vrai pour les fichiers produits ou modifiés par l'élève une fois l'application
    /// en place — que l'installation ne doit pas écraser.
    ///
    /// Deux signaux :
    ///
    /// 1. l'EXTENSION — base de données (.db, .sqlite…) ;
    /// 2. la DATE — modifié plus d'une minute après l'installation.
    ///
    /// Un fichier qui n'existe pas encore n'a rien à conserver : on l'installe.
    ///
    /// <para>
    /// Le risque est à sens unique, et c'est le bon : conserver à tort un fichier de
    /// l'application est sans gravité, écraser la base d'un élève ne l'est pas.
    /// </para>
    /// </summary>
    internal static bool EstDonneeUtilisateur(string destination, DateTime? installeLe)
    {
        // With no install time, for a fresh install or a folder without a dated marker, only the
        // extension rule applies.
        if (!File.Exists(destination)) return false;   // installation neuve : rien à préserver

        string extension = Path.GetExtension(destination).ToLowerInvariant();
        // A database file is always kept, even one the application itself shipped, so a new
        // version never replaces it.
        if (ExtensionsDonnees.Contains(extension)) return true;

        // Modifié après la mise en place par le service : on n'y touche pas.
        // Une minute de marge, pour ne pas confondre avec le temps d'écriture du fichier.
        if (installeLe is null) return false;
        try
        {
            // For example, installed at 10:00:00 UTC: a file last written at 10:00:45 is replaced,
            // one written at 10:01:30 is kept. Exactly 10:01:00 is replaced, because the
            // comparison is strict.
            return File.GetLastWriteTimeUtc(destination) > installeLe.Value.AddMinutes(1);
        }
        catch { return false; }
    }

    private static readonly string[] ExtensionsDonnees =
        [".db", ".db3", ".sqlite", ".sqlite3", ".mdb", ".accdb", ".sdf"];

    /// <summary>
    /// Déplace un fichier dans le dossier de la version écartée, en gardant son chemin
    /// relatif à la racine de l'application.
    /// </summary>
    private static void MettreDeCote(string fichier, string racine, string dossierAncien)
    {
        if (!File.Exists(fichier)) return;

        Directory.CreateDirectory(dossierAncien);
        // The relative path keeps subfolders, so "bin\x.dll" lands at "<aside>\bin\x.dll".
        string relatif = Path.GetRelativePath(racine, fichier);
        string cible = Path.Combine(dossierAncien, relatif);
        Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
        // File.Move échoue si la cible existe déjà.
        if (File.Exists(cible)) File.Delete(cible);
        File.Move(fichier, cible);
    }

    /// <summary>Ne garde que les versions les plus récentes d'une application.</summary>
    private static void ElaguerAnciennes(string nomDossier, int aConserver = 1)
    {
        try
        {
            string racine = Path.Combine(Chemins.Ancien, nomDossier);
            if (!Directory.Exists(racine)) return;

            // Folders are ranked by last write time, not by version number, and everything after
            // the first aConserver entries is deleted.
            foreach (var d in new DirectoryInfo(racine).GetDirectories()
                                  .OrderByDescending(d => d.LastWriteTimeUtc)
                                  .ToList().Skip(aConserver))
            {
                try { d.Delete(recursive: true); }
                catch { /* une version verrouillée n'est pas grave : elle sera reprise au prochain passage */ }
            }
        }
        catch { }
    }

    /// <returns>L'empreinte SHA-256 du fichier reçu.</returns>
    public static async Task<string> TelechargerAsync(
        string url, string destination, long tailleAnnoncee, Action<int> avancement,
        CancellationToken jeton = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // A leftover from an earlier interrupted attempt is removed, so the checksum covers only
        // this download.
        TenterSuppression(destination);

        // ResponseHeadersRead streams the body to disk instead of buffering the whole archive in
        // memory.
        using var reponse = await ServiceReseau.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, jeton)
                                            .ConfigureAwait(false);
        reponse.EnsureSuccessStatusCode();

        // If neither the server nor the catalogue gives a size, total stays 0 and no percentage is
        // reported.
        long total = reponse.Content.Headers.ContentLength ?? tailleAnnoncee;
        await using var source = await reponse.Content.ReadAsStreamAsync(jeton).ConfigureAwait(false);
        await using var fichier = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);
        using var sha = SHA256.Create();

        var tampon = new byte[64 * 1024];
        long recu = 0;
        int dernierPourcent = -1;
        int lus;
        while ((lus = await source.ReadAsync(tampon, jeton).ConfigureAwait(false)) > 0)
        {
            await fichier.WriteAsync(tampon.AsMemory(0, lus), jeton).ConfigureAwait(false);
            // The hash is fed the same bytes that are written, so the file is not read a second
            // time.
            sha.TransformBlock(tampon, 0, lus, null, 0);
            recu += lus;
            if (total > 0)
            {
                // For example, 5 MB received of 20 MB gives 25. The cap keeps the value at 100 if
                // more arrives than announced.
                int pourcent = (int)Math.Min(100, recu * 100 / total);
                // A callback happens only when the percentage changes, so at most 101 times per
                // download.
                if (pourcent != dernierPourcent)
                {
                    dernierPourcent = pourcent;
                    avancement(pourcent);
                }
            }
        }
        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        // The result is lowercase hex. The caller compares it ignoring case.
        return Convert.ToHexString(sha.Hash ?? Array.Empty<byte>()).ToLowerInvariant();
    }

    /// <param name="dossierAncien">
    /// Dossier où déplacer un fichier de <paramref name="cible"/> qui ne peut être écrasé
    /// (application ouverte) : Windows permet de renommer un fichier utilisé, pas de
    /// l'écraser.
    /// </param>
    internal static void Extraire(
        string archive, string cible, string? dossierAncien = null,
        DateTime? installeLe = null, List<string>? conserves = null)
    {
        using var zip = ZipFile.OpenRead(archive);
        string dossierComplet = Path.GetFullPath(cible);
        // The trailing separator stops a sibling such as "Apps\NotesX" from passing a prefix test
        // meant for "Apps\Notes".
        string prefixe = Path.EndsInDirectorySeparator(dossierComplet)
            ? dossierComplet
            : dossierComplet + Path.DirectorySeparatorChar;
        foreach (var entree in zip.Entries)
        {
            // An entry with an empty Name is a folder entry, so there is nothing to extract.
            if (string.IsNullOrEmpty(entree.Name))
            {
                Directory.CreateDirectory(Path.Combine(dossierComplet, entree.FullName));
                continue;
            }

            string destination = Path.GetFullPath(Path.Combine(dossierComplet, entree.FullName));
            // ZipArchiveEntry.ExtractToFile n'empêche pas les chemins relatifs
            // du type "..\..\Windows\...". On refuse toute sortie de cible.
            if (!destination.StartsWith(prefixe, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    "L'archive contient un chemin sortant du dossier d'installation : "
                    + entree.FullName);

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

            // This check runs before any overwrite. A kept file is listed relative to the target,
            // and the archive's copy is skipped.
            if (EstDonneeUtilisateur(destination, installeLe))
            {
                conserves?.Add(Path.GetRelativePath(dossierComplet, destination));
                continue;
            }

            try
            {
                // Lors d'une mise à jour, le fichier remplacé rejoint la version écartée.
                if (dossierAncien is not null && File.Exists(destination))
                {
                    string copie = Path.Combine(dossierAncien, Path.GetRelativePath(dossierComplet, destination));
                    Directory.CreateDirectory(Path.GetDirectoryName(copie)!);
                    File.Copy(destination, copie, overwrite: true);
                }
                entree.ExtractToFile(destination, overwrite: true);
            }
            catch (IOException) when (dossierAncien is not null)
            {
                // Version déjà en cours d'exécution : on met ce fichier de côté, puis on
                // repose la nouvelle copie.
                MettreDeCote(destination, dossierComplet, dossierAncien);
                entree.ExtractToFile(destination, overwrite: true);
            }
        }
    }

    private static void EcrireMarqueur(string dossier, ApplicationCatalogue app)
    {
        try
        {
            var marqueur = new Marqueur
            {
                Id = app.Id,
                Nom = app.Nom,
                Version = app.Version,
                Exe = app.Exe,
                InstalleLe = DateTime.Now.ToString("o")
            };
            File.WriteAllText(Path.Combine(dossier, ".scolar-store.json"),
                JsonSerializer.Serialize(marqueur, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* le marqueur n'est qu'une aide : l'installation, elle, a réussi */ }
    }

    private static string? FichierVerrouille(string dossier, string exe)
    {
        string chemin = Path.Combine(dossier, exe);
        if (!File.Exists(chemin)) return null;
        try
        {
            // Opening for writing with no sharing fails while the executable runs. Only an
            // IOException counts as locked, and an access error does not.
            using var fs = new FileStream(chemin, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return null;
        }
        catch (IOException) { return chemin; }
        catch { return null; }
    }

    private static void TenterSuppression(string fichier)
    {
        try { if (File.Exists(fichier)) File.Delete(fichier); } catch { }
    }

    /// <summary>Renvoie <paramref name="chemin"/> s'il se trouve sous <paramref name="racine"/>.</summary>
    private static string ExigerDans(string racine, string chemin)
    {
        string baseComplete = Path.GetFullPath(racine);
        // The separator is added for the same sibling-prefix reason as in Extraire. The original
        // path is returned unchanged.
        if (!Path.EndsInDirectorySeparator(baseComplete)) baseComplete += Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(chemin).StartsWith(baseComplete, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                "Le catalogue désigne un chemin hors du dossier prévu : " + chemin);
        return chemin;
    }

    /// <summary>
    /// On ne supprime pas : on déplace l'application dans la corbeille du support
    /// (<see cref="Chemins.Corbeille"/>), d'où elle peut être récupérée si elle a été
    /// désinstallée par erreur.
    /// </summary>
    /// <returns>Le dossier d'arrivée.</returns>
    public string Desinstaller(ApplicationInstallee app)
    {
        if (!Directory.Exists(app.Chemin))
            throw new InvalidOperationException("Le dossier de cette application est introuvable.");

        // app.Exe is a full path, and its path relative to the folder is passed because
        // FichierVerrouille combines it with the folder.
        if (FichierVerrouille(app.Chemin, Path.GetRelativePath(app.Chemin, app.Exe)) is not null)
            throw new InvalidOperationException(
                app.Nom + " est en cours d'exécution. Fermez l'application avant de la désinstaller.");

        Directory.CreateDirectory(Chemins.Corbeille);
        string arrivee = Path.Combine(Chemins.Corbeille, app.Dossier);
        // Directory.Move fails if the destination exists, so a second removal of the same folder
        // gets a timestamp suffix.
        if (Directory.Exists(arrivee))
            arrivee = arrivee + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        Directory.Move(app.Chemin, arrivee);
        return arrivee;
    }

    /// <summary>Versions antérieures conservées pour une application, plus récente d'abord.</summary>
    public static List<string> VersionsPrecedentes(ApplicationInstallee app)
    {
        try
        {
            string racine = Path.Combine(Chemins.Ancien, app.Dossier);
            if (!Directory.Exists(racine)) return new List<string>();

            // Un dossier sans exécutable n'est pas une version qu'on puisse restaurer.
            return new DirectoryInfo(racine).GetDirectories()
                .Where(d => d.GetFiles("*.exe", SearchOption.AllDirectories).Length != 0)
                .OrderByDescending(d => d.LastWriteTimeUtc)
                .Select(d => d.Name)
                .ToList();
        }
        catch { return new List<string>(); }
    }

    /// <summary>
    /// Remet d'aplomb une application livrée avec une version cassée : on recopie la
    /// version nommée, et on met de côté ce qu'on remplace — une restauration n'efface
    /// jamais rien.
    /// </summary>
    public void RevenirA(ApplicationInstallee app, string version)
    {
        string source = Path.Combine(Chemins.Ancien, app.Dossier, version);
        if (!Directory.Exists(source))
            throw new InvalidOperationException("Cette version précédente n'est plus sur le support.");

        // The current files go under the current version's name, or a timestamped name when it is
        // unknown. An existing folder with that name receives them too.
        string remplacee = Path.Combine(Chemins.Ancien, app.Dossier,
            string.IsNullOrEmpty(app.Version) ? "remplacee-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") : app.Version);

        foreach (string fichier in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string relatif = Path.GetRelativePath(source, fichier);
            string cible = Path.Combine(app.Chemin, relatif);
            Directory.CreateDirectory(Path.GetDirectoryName(cible)!);
            // Each file about to be overwritten is moved aside first. Files present now but absent
            // from the restored version stay where they are.
            if (File.Exists(cible)) MettreDeCote(cible, app.Chemin, remplacee);
            File.Copy(fichier, cible, overwrite: true);
        }

        // On corrige le marqueur, sans quoi l'inventaire afficherait toujours la version remplacée.
        try
        {
            string marq = Path.Combine(app.Chemin, ".scolar-store.json");
            // A missing marker is rebuilt from what the inventory knows.
            var m = LireMarqueur(app.Chemin) ?? new Marqueur { Id = app.Id, Nom = app.Nom, Exe = Path.GetFileName(app.Exe) };
            m.Version = version;
            // Resetting the install time means only files written after the restore count as
            // student data at the next update.
            m.InstalleLe = DateTime.Now.ToString("o");
            File.WriteAllText(marq, JsonSerializer.Serialize(m, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }

        ServiceIcones.Oublier(app.Exe);
    }

    public void Lancer(ApplicationInstallee app)
    {
        if (!File.Exists(app.Exe))
            throw new InvalidOperationException("L'exécutable est introuvable : " + app.Exe);
        // The working directory is the application folder, so relative paths used by the
        // application resolve there.
        Process.Start(new ProcessStartInfo(app.Exe) { UseShellExecute = true, WorkingDirectory = app.Chemin });
    }

    /// <param name="Pourcentage">Avancement de 0 à 100.</param>
    public sealed record Progression(string Id, int Pourcentage, string Etape);

    /// <param name="EtaitEnCours">
    /// Vrai quand l'application était ouverte au moment de l'installation : un exécutable
    /// verrouillé par Windows peut être renommé, pas écrasé — la nouvelle version est
    /// installée, mais l'ancienne reste en mémoire jusqu'à la fermeture.
    /// </param>
    /// <param name="FichiersConserves">
    /// Fichiers rencontrés pendant l'extraction mais laissés intacts parce qu'ils ont une
    /// extension de base de données (<c>.db</c>, <c>.sqlite</c>…) ou qu'ils ont été modifiés
    /// après la mise en place locale de l'application :
    /// <para>— extension : <c>.db</c>, <c>.db3</c>, <c>.sqlite</c>, <c>.sqlite3</c>,
    ///        <c>.mdb</c>, <c>.accdb</c>, <c>.sdf</c> ; </para>
    /// <para>— date d'écriture postérieure à celle de l'installation locale (tolérance 1 min).</para>
    /// <para>Sur une installation neuve, la liste est vide.</para>
    /// </param>
    /// <param name="DossierAncien">
    /// Dossier où la version précédente a été mise de côté, ou <c>null</c> s'il n'y en a pas.
    /// </param>
    public sealed record ResultatInstallation(
        bool MiseAJour, bool EtaitEnCours, string? VersionPrecedente, string? DossierAncien,
        List<string> FichiersConserves);
}
