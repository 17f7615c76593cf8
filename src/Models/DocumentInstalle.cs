namespace ScolarStore.Models;

/// <summary>
/// Un fichier présenté à l'utilisateur : un manuel d'une application, ou une archive de sauvegarde.
/// </summary>
public sealed class DocumentInstalle
{
    /// <summary>Nom sans extension, à l'affichage.</summary>
    public string Nom { get; set; } = "";
    public string Fichier { get; set; } = "";
    public string Chemin { get; set; } = "";
    public long Taille { get; set; }
}
