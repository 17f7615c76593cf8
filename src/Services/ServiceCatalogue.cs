/*
 * Fetches the application catalogue over HTTP, keeps the last good copy on disk as a fallback, and
 * exposes it with an offline flag and a user message. A separate class runs a step-by-step
 * connection test and formats the results as a text report. ReleverAsync fills Catalogue,
 * HorsLigne, Message and DernierReleve, and Trouver reads from them, so it must run before Trouver
 * can return anything. Comparer orders dotted version strings numerically. The diagnostic checks
 * the proxy setting and resolves the host name. Only if resolution succeeds does it probe port 443
 * and two addresses, and its conclusion comes from the first step that failed.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ScolarStore.Services;

/// <summary>
/// Catalogue officiel des applications : un document JSON publié sur le serveur du créateur.
/// Il décrit chaque application (dernière version, fichier, empreinte) — c'est lui, et lui seul, qui
/// fait foi dans le magasin. La copie locale sert de repli quand le réseau est coupé.
/// </summary>
public sealed class ServiceCatalogue
{
    /// <summary>
    /// Highest catalogue Format value this code can read; a received catalogue with a larger value
    /// is not displayed.
    /// </summary>
    const int FormatConnu = 1;

    /// <summary>Catalogue courant : celui du réseau s'il a pu être relevé, sinon la copie locale.</summary>
    public Catalogue? Catalogue { get; private set; }
    /// <summary>Vrai quand l'interface fonctionne avec la copie locale, faute de réseau.</summary>
    public bool HorsLigne { get; private set; }
    /// <summary>
    /// Text to show the user: empty after a successful refresh, otherwise it explains the fallback
    /// or the format mismatch.
    /// </summary>
    public string Message { get; private set; } = "";
    /// <summary>Date du dernier relevé réussi, à l'affichage.</summary>
    public string? DernierReleve { get; private set; }

    /// <summary>
    /// Any exception raised inside the outer try ends in the fallback branch, so an HTTP error,
    /// invalid JSON or a network failure all leave the properties set rather than propagating.
    /// </summary>
    public async Task ReleverAsync(bool forcer = false)
    {
        try
        {
            using var reponse = await ServiceReseau.Client
                .GetAsync("https://www.editeur.example/store/catalog.json", HttpCompletionOption.ResponseContentRead)
                .ConfigureAwait(false);
            // A non-success status throws here and so takes the same cache fallback as a network
            // error.
            reponse.EnsureSuccessStatusCode();

            // The raw text is kept so that the exact text received can be written to the cache
            // once parsing has succeeded.
            var texte = await reponse.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A body that deserializes to null, such as the JSON literal null, is treated as
            // unreadable and takes the fallback path.
            var recu = JsonSerializer.Deserialize<Catalogue>(texte, ServiceReseau.Json)
                ?? throw new InvalidOperationException("catalogue illisible");

            // Checked before anything is stored: the method returns before the cache write, so a
            // newer-format catalogue neither replaces Catalogue nor overwrites the cached copy.
            if (recu.Format > FormatConnu)
            {
                // Un catalogue plus récent que le magasin : on en garde la copie locale et on le dit,
                // plutôt que de mal afficher des fiches dont on n'a pas les règles.
                Catalogue = LireCache();
                // Not flagged offline because the network worked; DernierReleve is left unchanged
                // because no usable catalogue was read.
                HorsLigne = false;
                Message = "Une nouvelle version de Scolar Store est nécessaire pour lire ce catalogue.";
                return;
            }

            Catalogue = recu;
            HorsLigne = false;
            Message = "";
            // Stored as a round-trip ISO 8601 string in local time, including the offset.
            DernierReleve = DateTime.Now.ToString("o");

            try
            {
                // Creates the data folder if needed so the first successful refresh can write the
                // cache; a failure here or in the write does not undo the refresh already applied
                // above.
                Directory.CreateDirectory(Chemins.Donnees);
                await File.WriteAllTextAsync(Chemins.CacheCatalogue, texte).ConfigureAwait(false);
            }
            catch { /* le cache est une commodité, pas une nécessité */ }
        }
        catch (Exception ex)
        {
            // Falls back to whatever the last successful refresh wrote; the result is null on
            // first run or when the cached file is unreadable, which selects the first message
            // below.
            Catalogue = LireCache();
            HorsLigne = true;
            Message = Catalogue == null
                ? "Catalogue indisponible : " + ServiceReseau.Expliquer(ex) + "."
                : "Catalogue non actualisé (" + ServiceReseau.Expliquer(ex) + ") : affichage de la dernière copie connue.";
        }
    }

    /// <summary>
    /// Returns null rather than throwing when the file is missing, unreadable or not valid JSON, so
    /// callers only need a null check.
    /// </summary>
    static Catalogue? LireCache()
    {
        try
        {
            if (!File.Exists(Chemins.CacheCatalogue)) return null;
            return JsonSerializer.Deserialize<Catalogue>(File.ReadAllText(Chemins.CacheCatalogue),
                ServiceReseau.Json);
        }
        catch { return null; }
    }

    /// <summary>
    /// Looks up an application by id, ignoring case, and returns the first match; the result is
    /// null when no catalogue has been loaded or nothing matches.
    /// </summary>
    public ApplicationCatalogue? Trouver(string id) =>
        Catalogue?.Applications.FirstOrDefault(a => string.Equals(a.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>Compare deux numéros de version dans l'ordre : -1, 0 ou 1.</summary>
    public static int Comparer(string a, string b)
    {
        int[] A = Decouper(a), B = Decouper(b);
        for (int i = 0; i < 4; i++)
        {
            // The first differing component decides; later components are not examined.
            if (A[i] != B[i]) return A[i] < B[i] ? -1 : 1;
        }
        return 0;
    }

    static int[] Decouper(string? v)
    {
        var n = new int[4];
        if (string.IsNullOrWhiteSpace(v)) return n;
        var morceaux = v.Split('.', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < morceaux.Length && i < 4; i++)
        {
            // « 1.2.0-beta » se lit 1.2.0 : on ne garde que les chiffres du morceau.
            var chiffres = new string(morceaux[i].TakeWhile(char.IsDigit).ToArray());
            // A piece with no leading digit, like 'rc1', or digits too large for an int, gives 0
            // for that position.
            n[i] = int.TryParse(chiffres, out var x) ? x : 0;
        }
        return n;
    }
}

/// <summary>
/// Diagnostic du réseau, affiché dans les options : il dit exactement ce qui bloque — le nom n'est pas
/// résolu, le port n'est pas joignable, la connexion sécurisée est refusée par un pare-feu, etc. — au lieu
/// du simple « site inconnu » de Windows.
/// </summary>
public sealed class ServiceDiagnostic
{
    /// <summary>
    /// One line of the report: Ok says whether the check passed, and Duree is in milliseconds and
    /// stays 0 for checks that are not timed.
    /// </summary>
    public sealed class Etape
    {
        [JsonPropertyName("nom")] public string Nom { get; set; } = "";
        [JsonPropertyName("ok")] public bool Ok { get; set; }
        [JsonPropertyName("duree")] public long Duree { get; set; }
        [JsonPropertyName("detail")] public string Detail { get; set; } = "";
    }

    /// <summary>
    /// Conclusion is the one-line verdict and Texte the full plain-text report built from the steps
    /// and that verdict.
    /// </summary>
    public sealed class Rapport
    {
        [JsonPropertyName("etapes")] public List<Etape> Etapes { get; set; } = new();
        [JsonPropertyName("conclusion")] public string Conclusion { get; set; } = "";
        [JsonPropertyName("texte")] public string Texte { get; set; } = "";
    }

    /// <summary>
    /// Steps are added in a fixed order because Conclure reports the first failed one. When name
    /// resolution fails, the port and HTTP checks are skipped, so the DNS step is the last one
    /// listed.
    /// </summary>
    public async Task<Rapport> TesterAsync()
    {
        var rapport = new Rapport();
        // Only the host name is taken from the catalogue address, for use in the proxy, DNS and
        // port checks.
        var hote = new Uri("https://www.editeur.example/store/catalog.json").Host;

        rapport.Etapes.Add(EtapeProxy(hote));
        var dns = await EtapeDnsAsync(hote).ConfigureAwait(false);
        rapport.Etapes.Add(dns);

        if (dns.Ok)
        {
            rapport.Etapes.Add(await EtapePortAsync(hote, 443).ConfigureAwait(false));
            rapport.Etapes.Add(await EtapeAdresseAsync("Catalogue", "https://www.editeur.example/store/catalog.json").ConfigureAwait(false));
            rapport.Etapes.Add(await EtapeAdresseAsync("Flux d'actualités", "https://www.editeur.example/store/feed.xml").ConfigureAwait(false));
        }

        rapport.Conclusion = Conclure(rapport.Etapes);
        rapport.Texte = Rediger(rapport);
        return rapport;
    }

    static Etape EtapeProxy(string hote)
    {
        try
        {
            var proxy = System.Net.WebRequest.GetSystemWebProxy();
            var cible = new Uri("https://" + hote);
            var chemin = proxy.GetProxy(cible);
            // GetProxy returns the target itself when no proxy applies, so both addresses are
            // compared without trailing slashes to tell direct access from proxied access.
            bool passe = chemin is not null && chemin.AbsoluteUri.TrimEnd('/') != cible.AbsoluteUri.TrimEnd('/');
            // Reading the proxy setting counts as success whether or not a proxy is configured;
            // only an exception marks this step failed.
            return new Etape
            {
                Nom = "Proxy du système",
                Ok = true,
                Detail = passe
                    ? $"les requêtes passent par {chemin!.Host}:{chemin.Port}"
                    : "aucun proxy configuré, accès direct",
            };
        }
        catch (Exception ex)
        {
            return new Etape { Nom = "Proxy du système", Ok = false, Detail = ex.Message };
        }
    }

    static async Task<Etape> EtapeDnsAsync(string hote)
    {
        var chrono = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Only the first two addresses appear in the detail, and an empty result counts as a
            // failure even though no exception was raised.
            var adresses = await System.Net.Dns.GetHostAddressesAsync(hote).ConfigureAwait(false);
            chrono.Stop();
            return new Etape
            {
                Nom = "Résolution du nom " + hote,
                Ok = adresses.Length > 0,
                Duree = chrono.ElapsedMilliseconds,
                Detail = adresses.Length > 0
                    ? string.Join(", ", adresses.Take(2).Select(a => a.ToString()))
                    : "aucune adresse renvoyée",
            };
        }
        catch (Exception ex)
        {
            chrono.Stop();
            return new Etape
            {
                Nom = "Résolution du nom " + hote,
                Ok = false,
                Duree = chrono.ElapsedMilliseconds,
                Detail = "échec : le DNS du réseau ne répond pas ou bloque ce nom (" + ex.Message + ")",
            };
        }
    }

    static async Task<Etape> EtapePortAsync(string hote, int port)
    {
        var chrono = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            // The connect attempt races an 8-second delay; if the delay finishes first the step
            // fails as filtered, and the client is disposed on return.
            var connexion = client.ConnectAsync(hote, port);
            var delai = Task.Delay(8000);
            var premier = await Task.WhenAny(connexion, delai).ConfigureAwait(false);
            chrono.Stop();
            if (premier != connexion)
                return new Etape { Nom = $"Connexion au port {port}", Ok = false, Duree = chrono.ElapsedMilliseconds,
                    Detail = "pas de réponse après 8 secondes : port filtré par le réseau" };
            // Awaiting the completed connection rethrows its exception if it failed, which the
            // catch reports as refused.
            await connexion.ConfigureAwait(false);
            return new Etape { Nom = $"Connexion au port {port}", Ok = true, Duree = chrono.ElapsedMilliseconds,
                Detail = "établie" };
        }
        catch (Exception ex)
        {
            chrono.Stop();
            return new Etape { Nom = $"Connexion au port {port}", Ok = false, Duree = chrono.ElapsedMilliseconds,
                Detail = "refusée : " + ex.Message };
        }
    }

    static async Task<Etape> EtapeAdresseAsync(string nom, string url)
    {
        var chrono = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Only the headers are awaited, so the check does not download the body.
            using var reponse = await ServiceReseau.Client
                .GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            chrono.Stop();
            // Content-Length may be absent, in which case the size is left out of the detail. When
            // present it is divided by 1024 using integer division, so 1,500 bytes shows as 1 Ko.
            var taille = reponse.Content.Headers.ContentLength;
            var type = reponse.Content.Headers.ContentType?.MediaType ?? "type inconnu";
            // A non-success status still means the server answered, but the step fails and the
            // detail gives the status code and reason phrase.
            return new Etape
            {
                Nom = nom,
                Ok = reponse.IsSuccessStatusCode,
                Duree = chrono.ElapsedMilliseconds,
                Detail = reponse.IsSuccessStatusCode
                    ? $"réponse {(int)reponse.StatusCode}, {type}" + (taille is not null ? $", {taille / 1024} Ko" : "")
                    : $"le serveur répond {(int)reponse.StatusCode} ({reponse.ReasonPhrase})",
            };
        }
        catch (Exception ex)
        {
            // Only an AuthenticationException that is the direct inner exception gets the
            // interception message; every other failure uses the shared explanation.
            chrono.Stop();
            // AuthenticationException : un équipement du réseau intercepte la connexion sécurisée.
            var cause = ex.InnerException is System.Security.Authentication.AuthenticationException
                ? "la connexion sécurisée est refusée : un équipement du réseau inspecte le trafic"
                : ServiceReseau.Expliquer(ex);
            return new Etape { Nom = nom, Ok = false, Duree = chrono.ElapsedMilliseconds, Detail = cause };
        }
    }

    /// <summary>
    /// The verdict depends on the first failed step, matched by the prefix of its Nom, so renaming
    /// a step changes which message is chosen; a failed proxy or HTTP step falls through to the
    /// generic message.
    /// </summary>
    static string Conclure(List<Etape> etapes)
    {
        if (etapes.All(e => e.Ok))
            return "Tout fonctionne : le magasin peut relever le catalogue et télécharger les applications.";
        var panne = etapes.FirstOrDefault(e => !e.Ok);
        if (panne is null) return "";
        if (panne.Nom.StartsWith("Résolution", StringComparison.Ordinal))
            return "Le nom du site n'est pas résolu : c'est le DNS de l'établissement qui bloque, pas le magasin. À signaler au service informatique.";
        if (panne.Nom.StartsWith("Connexion", StringComparison.Ordinal))
            return "Le port 443 est filtré : les accès sortants sont restreints sur ce réseau.";
        return "Le site est joignable mais ne répond pas comme attendu. Si cela persiste, transmettez ce rapport.";
    }

    /// <summary>
    /// Builds the report as plain text: a header with version and local time, a 52-dash rule, two
    /// lines per step, another rule, then the verdict.
    /// </summary>
    static string Rediger(Rapport rapport)
    {
        var t = new System.Text.StringBuilder();
        t.AppendLine($"Scolar Store {Chemins.Version} · test de connexion");
        t.AppendLine(DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
        t.AppendLine(new string('-', 52));
        foreach (var e in rapport.Etapes)
        {
            // The duration is omitted when it is 0, which is always so for the untimed proxy step
            // and can happen for very fast checks.
            t.AppendLine((e.Ok ? "[ok]   " : "[échec] ") + e.Nom + (e.Duree > 0 ? $" ({e.Duree} ms)" : ""));
            t.AppendLine("        " + e.Detail);
        }
        t.AppendLine(new string('-', 52));
        t.AppendLine(rapport.Conclusion);
        return t.ToString();
    }
}
