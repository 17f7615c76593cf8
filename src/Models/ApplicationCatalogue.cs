namespace ScolarStore.Models;

/// <summary>
/// Une fiche du catalogue : la dernière version d'une application et l'archive qui la livre.
/// </summary>
public sealed class ApplicationCatalogue
{
    public string Id { get; set; } = "";
    public string Nom { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>Dossier d'installation sous <c>Applications</c> ; à défaut, le nom.</summary>
    public string Dossier { get; set; } = "";
    /// <summary>Exécutable principal, relatif au dossier d'installation.</summary>
    public string Exe { get; set; } = "";
    /// <summary>Adresse de l'archive zip.</summary>
    public string Url { get; set; } = "";
    /// <summary>Taille annoncée de l'archive, en octets.</summary>
    public long Taille { get; set; }
    /// <summary>Empreinte SHA-256 de l'archive, en hexadécimal.</summary>
    public string Sha256 { get; set; } = "";
}
