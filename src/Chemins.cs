using System.IO;
using System.Reflection;

namespace ScolarStore;

/// <summary>
/// Les dossiers du magasin. Il est portable : il vit sur le support (clé USB, lecteur réseau) à côté des
/// applications qu'il installe, et tout se range sous le dossier d'où il est lancé.
/// </summary>
public static class Chemins
{
    /// <summary>Dossier d'où le magasin est lancé.</summary>
    public static string Racine { get; } = AppContext.BaseDirectory;

    public static string Applications => Path.Combine(Racine, "Applications");
    /// <summary>Applications désinstallées, récupérables.</summary>
    public static string Corbeille => Path.Combine(Racine, "Corbeille");
    /// <summary>Versions écartées par une mise à jour ou un retour en arrière.</summary>
    public static string Ancien => Path.Combine(Racine, "Anciennes");
    /// <summary>Téléchargements en cours.</summary>
    public static string Temporaire => Path.Combine(Racine, "Temporaire");
    /// <summary>Données du magasin lui-même.</summary>
    public static string Donnees => Path.Combine(Racine, "Donnees");
    /// <summary>Copie locale du dernier catalogue relevé.</summary>
    public static string CacheCatalogue => Path.Combine(Donnees, "catalogue.json");

    public static string Version { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "";

    /// <summary>Crée les dossiers où l'installation écrit.</summary>
    public static void PreparerDossiers()
    {
        Directory.CreateDirectory(Applications);
        Directory.CreateDirectory(Ancien);
        Directory.CreateDirectory(Temporaire);
    }
}
