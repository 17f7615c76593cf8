/*
 * The console store runs one command per invocation. Main hands the arguments to Executer, which
 * matches the command shape and calls the catalogue, application, backup, space and diagnostic
 * services, then prints their results. The two static services are shared across the run, so the
 * catalogue that Relever fetches is the one that Catalogues.Trouver searches afterwards. Failures
 * come back as InvalidOperationException, HttpRequestException or OperationCanceledException. Main
 * turns each of these into one message on standard error and exit code 1.
 */
using System.Net.Http;
using ScolarStore.Services;

namespace ScolarStore;

/// <summary>
/// Le magasin en console : une commande par tâche, menée par les services.
/// </summary>
public static class Program
{
    /// <summary>
    /// The help text is printed by the default branch. In a raw string literal the indentation up
    /// to the closing quotes is removed, so the text starts at the left margin.
    /// </summary>
    const string Aide = """
        Scolar Store : dotnet run --project src -- <commande> [arguments]
          catalogue                              les applications du catalogue et leur état
          applications                           les applications installées sur le support
          installer <id>                         installe ou met à jour une application du catalogue
          desinstaller <application>             la déplace dans la corbeille du support
          revenir <application> <version>        revient à une version précédente
          lancer <application>                   lance l'application
          sauvegarder <application> [dossier]    sauvegarde les données de l'élève
          sauvegardes <application>              les sauvegardes existantes
          restaurer <application> <archive>      remet les données d'une sauvegarde
          espace                                 l'espace occupé sur le support
          vider <corbeille|anciennes>            vide la corbeille ou les versions anciennes
          diagnostic                             teste la connexion au serveur du créateur
        """;

    /// <summary>
    /// Relever fills this service's Catalogue and Message, and the installer branch then reads the
    /// same state through Trouver.
    /// </summary>
    static readonly ServiceCatalogue Catalogues = new();
    static readonly ServiceApplications Applications = new();

    /// <summary>
    /// Returns 0 on success and 1 on a handled failure or a wrong command. Exception types not
    /// caught here still propagate out of Main.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        try
        {
            // The await sits inside the try so that exceptions thrown by the asynchronous work are
            // caught by the handlers below.
            return await Executer(args);
        }
        catch (InvalidOperationException ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
        catch (HttpRequestException ex)
        {
            // ServiceReseau.Expliquer turns the HTTP exception into a readable cause, which is
            // inserted into a single sentence.
            Console.Error.WriteLine("Téléchargement impossible : " + ServiceReseau.Expliquer(ex) + ".");
            return 1;
        }
        catch (OperationCanceledException)
        {
            // The installer branch reaches this on Ctrl+C. The catch on the base type also covers
            // TaskCanceledException.
            Console.Error.WriteLine("Téléchargement annulé.");
            return 1;
        }
    }

    static async Task<int> Executer(string[] args)
    {
        // List patterns match the exact number of arguments. For example, ["installer"] with no
        // id, or a command with an extra argument, falls to the default branch, which shows the
        // help and returns 1.
        switch (args)
        {
            case ["catalogue"]:
            {
                var catalogue = await Relever();
                // A null result means no catalogue was available, neither fresh nor cached. The
                // service's message has already been printed by Relever.
                if (catalogue is null) return 1;
                var installees = Applications.Parcourir(catalogue);
                foreach (var a in catalogue.Applications)
                {
                    var installee = installees.FirstOrDefault(i => string.Equals(i.Id, a.Id, StringComparison.OrdinalIgnoreCase));
                    // Comparer returning 0 or more means the installed version is equal or newer.
                    // For example, installed "1.10" against catalogue "1.9" gives 1, so the state
                    // is "à jour".
                    string etat = installee is null ? "non installée"
                        : ServiceCatalogue.Comparer(installee.Version, a.Version) >= 0 ? "à jour"
                        : "mise à jour disponible (installée : " + installee.Version + ")";
                    Console.WriteLine($"{a.Id}  {a.Nom} {a.Version}  {etat}");
                }
                return 0;
            }
            case ["applications"]:
                // Unlike the catalogue command, a null catalogue does not stop this one. Parcourir
                // also accepts null elsewhere in this file, and the applications are then listed
                // as unknown to the catalogue.
                foreach (var a in Applications.Parcourir(await Relever()))
                {
                    Console.WriteLine($"{a.Nom} {a.Version}  ({a.Dossier})");
                    Console.WriteLine("  " + (a.Connue ? "connue du catalogue (" + a.Id + ")" : "inconnue du catalogue")
                        + ", " + Lisible(a.Taille) + (a.Ouvert ? ", ouverte" : "") + (a.Icone is null ? ", sans icône" : ", avec icône"));
                    foreach (var d in a.Documents) Console.WriteLine($"  manuel : {d.Fichier} ({Lisible(d.Taille)})");
                    if (a.VersionsPrecedentes.Count > 0)
                        Console.WriteLine("  versions précédentes : " + string.Join(", ", a.VersionsPrecedentes));
                    Console.WriteLine($"  données : {a.Donnees} fichier(s), {Lisible(a.TailleDonnees)} ; sauvegardes : {a.Sauvegardes}");
                }
                return 0;
            case ["installer", var id]:
            {
                // The return value is ignored here because Trouver searches the state that the
                // service has just refreshed.
                await Relever();
                var app = Catalogues.Trouver(id)
                    ?? throw new InvalidOperationException("Le catalogue ne contient aucune application « " + id + " ».");
                using var annulation = new CancellationTokenSource();
                // Setting e.Cancel keeps the process alive on Ctrl+C. The token then stops the
                // installation, and Main reports the cancellation.
                Console.CancelKeyPress += (_, e) => { e.Cancel = true; annulation.Cancel(); };
                // Each progress report starts with a carriage return, so it overwrites the same
                // console line. The trailing spaces erase what was left over from a longer
                // previous text.
                var resultat = await Applications.InstallerAsync(app,
                    p => Console.Write($"\r{p.Etape} {p.Pourcentage} %        "), annulation.Token);
                // Ends the progress line before the summary is printed.
                Console.WriteLine();
                Console.WriteLine(resultat.MiseAJour
                    ? $"{app.Nom} mise à jour en version {app.Version}."
                    : $"{app.Nom} {app.Version} installée.");
                if (resultat.VersionPrecedente is not null)
                    Console.WriteLine("Version précédente : " + resultat.VersionPrecedente
                        + (resultat.DossierAncien is null ? "" : ", mise de côté dans " + resultat.DossierAncien));
                foreach (var f in resultat.FichiersConserves) Console.WriteLine("Fichier de l'élève conservé : " + f);
                if (resultat.EtaitEnCours)
                    Console.WriteLine($"Attention : {app.Nom} était ouverte ; la nouvelle version servira à sa prochaine ouverture.");
                return 0;
            }
            case ["desinstaller", var nom]:
                Console.WriteLine("Déplacée dans la corbeille : " + Applications.Desinstaller(Installee(nom)));
                return 0;
            case ["revenir", var nom, var version]:
            {
                var app = Installee(nom);
                Applications.RevenirA(app, version);
                Console.WriteLine($"{app.Nom} est revenue à la version {version}.");
                return 0;
            }
            case ["lancer", var nom]:
                Applications.Lancer(Installee(nom));
                return 0;
            // The slice captures whatever follows the name, and the guard accepts zero or one
            // destination folder. When none is given, an empty string is passed to Sauvegarder.
            case ["sauvegarder", var nom, .. var dossier] when dossier.Length <= 1:
                Console.WriteLine("Sauvegarde : " + ServiceSauvegarde.Sauvegarder(Installee(nom), dossier.FirstOrDefault() ?? ""));
                return 0;
            case ["sauvegardes", var nom]:
                // SauvegardesExistantes takes the application's folder name rather than the
                // application object.
                foreach (var s in ServiceSauvegarde.SauvegardesExistantes(Installee(nom).Dossier))
                    Console.WriteLine($"{s.Chemin}  ({Lisible(s.Taille)})");
                return 0;
            case ["restaurer", var nom, var archive]:
            {
                var (restaures, tiroir) = ServiceSauvegarde.Restaurer(Installee(nom), archive);
                Console.WriteLine($"{restaures} fichier(s) restauré(s).");
                // The folder holding the replaced data is printed only when Restaurer returns one.
                if (tiroir is not null) Console.WriteLine("Les données remplacées sont dans " + tiroir);
                return 0;
            }
            case ["espace"]:
            {
                // The space report is measured without a catalogue, so nothing here triggers a
                // download.
                var etat = new ServiceEspace().Mesurer(Applications.Parcourir(null));
                Console.WriteLine($"Total : {Lisible(etat.Total)}, dont le magasin : {Lisible(etat.Magasin)}");
                Console.WriteLine($"Disque : {Lisible(etat.DisqueLibre)} libres sur {Lisible(etat.DisqueTotal)} {etat.Support}");
                // The four categories are always printed in this fixed order, each with its own
                // lines.
                foreach (var (titre, lignes) in new[] { ("Applications", etat.Applications), ("Corbeille", etat.Corbeille),
                             ("Versions anciennes", etat.Anciennes), ("Sauvegardes", etat.Sauvegardes) })
                {
                    Console.WriteLine(titre + " :");
                    foreach (var l in lignes) Console.WriteLine($"  {l.Nom}  {Lisible(l.Taille)}  {l.Detail}");
                }
                return 0;
            }
            case ["vider", var quoi]:
            {
                // The argument is passed through unchanged. The service rejects areas it does not
                // allow with an InvalidOperationException, which Main reports.
                var (elements, octets) = new ServiceEspace().Vider(quoi);
                Console.WriteLine($"{elements} élément(s) supprimé(s), {Lisible(octets)} libérés.");
                return 0;
            }
            case ["diagnostic"]:
                // Write is used rather than WriteLine because the report text already ends with a
                // newline.
                Console.Write((await new ServiceDiagnostic().TesterAsync()).Texte);
                return 0;
            default:
                Console.WriteLine(Aide);
                return 1;
        }
    }

    /// <summary>Relève le catalogue et dit ce que le service en dit ; null quand il n'y en a aucun.</summary>
    static async Task<Catalogue?> Relever()
    {
        await Catalogues.ReleverAsync();
        // An empty Message means the service has nothing to report. Otherwise it carries a notice,
        // such as the fallback to the last known copy.
        if (Catalogues.Message != "") Console.WriteLine(Catalogues.Message);
        return Catalogues.Catalogue;
    }

    /// <summary>Une application installée, par son dossier ou son nom, sans tenir compte de la casse.</summary>
    static ApplicationInstallee Installee(string nom) =>
        Applications.Parcourir(null).FirstOrDefault(a => string.Equals(a.Dossier, nom, StringComparison.OrdinalIgnoreCase)
                                                     || string.Equals(a.Nom, nom, StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidOperationException("Aucune application installée ne s'appelle « " + nom + " ».");

    /// <summary>
    /// Converts bytes with binary units, keeping at most one decimal, and the separator follows the
    /// current culture. For example, 1536 gives "1.5 Ko", and 1048576 gives "1 Mo" because "0.#"
    /// drops a zero decimal.
    /// </summary>
    static string Lisible(long octets) => octets switch
    {
        < 1024 => octets + " o",
        < 1024 * 1024 => (octets / 1024.0).ToString("0.#") + " Ko",
        < 1024L * 1024 * 1024 => (octets / 1024.0 / 1024).ToString("0.#") + " Mo",
        _ => (octets / 1024.0 / 1024 / 1024).ToString("0.#") + " Go",
    };
}
