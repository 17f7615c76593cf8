namespace ScolarStore.Models;

/// <summary>
/// Le catalogue publié par le créateur (catalog.json) : son numéro de format et ses applications.
/// </summary>
public sealed class Catalogue
{
    /// <summary>Format du document ; le magasin refuse d'afficher un format plus récent que le sien.</summary>
    public int Format { get; set; }
    public List<ApplicationCatalogue> Applications { get; set; } = [];
}
