namespace ScolarStore.Models;

/// <summary>
/// Le marqueur <c>.scolar-store.json</c> posé à la racine d'une application installée par le magasin.
/// </summary>
public sealed class Marqueur
{
    public string Id { get; set; } = "";
    public string Nom { get; set; } = "";
    public string Version { get; set; } = "";
    /// <summary>Exécutable principal, relatif au dossier.</summary>
    public string Exe { get; set; } = "";
    /// <summary>Moment de la mise en place locale, au format « o ».</summary>
    public string InstalleLe { get; set; } = "";
}
