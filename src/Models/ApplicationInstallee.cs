namespace ScolarStore.Models;

/// <summary>
/// Une application trouvée sur le support, telle que l'inventaire la décrit.
/// </summary>
public sealed class ApplicationInstallee
{
    /// <summary>Identifiant du catalogue ; vide pour une application inconnue du catalogue.</summary>
    public string Id { get; set; } = "";
    public string Nom { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>Nom du dossier sous <c>Applications</c>.</summary>
    public string Dossier { get; set; } = "";
    /// <summary>Chemin complet du dossier.</summary>
    public string Chemin { get; set; } = "";
    /// <summary>Chemin complet de l'exécutable.</summary>
    public string Exe { get; set; } = "";
    /// <summary>Icône de l'exécutable en URI <c>data:</c>, ou null.</summary>
    public string? Icone { get; set; }
    public bool Connue { get; set; }
    public long Taille { get; set; }
    public List<DocumentInstalle> Documents { get; set; } = [];
    public bool Ouvert { get; set; }
    public List<string> VersionsPrecedentes { get; set; } = [];
    /// <summary>Nombre de fichiers de données de l'élève.</summary>
    public int Donnees { get; set; }
    public long TailleDonnees { get; set; }
    /// <summary>Nombre de sauvegardes dans le dossier par défaut.</summary>
    public int Sauvegardes { get; set; }
}
