using System.Collections.Concurrent;
using System.IO;
using AsmResolver;
using AsmResolver.PE;
using AsmResolver.PE.Win32Resources.Icon;

namespace ScolarStore.Services;

/// <summary>
/// L'icône d'une application, lue dans les ressources Win32 de son exécutable. La lecture se fait sur
/// le fichier lui-même, sans passer par Windows, et son résultat est retenu par exécutable.
/// </summary>
public static class ServiceIcones
{
    static readonly ConcurrentDictionary<string, string?> Connues = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// L'image la plus proche de <paramref name="taille"/> pixels, en URI <c>data:</c> d'un .ico d'une
    /// seule image ; null quand le fichier n'est pas un exécutable Windows ou n'a pas d'icône.
    /// </summary>
    public static string? DepuisExecutable(string exe, int taille) =>
        Connues.GetOrAdd(exe, _ => Lire(exe, taille));

    /// <summary>Oublie l'icône retenue : l'exécutable a changé.</summary>
    public static void Oublier(string exe) => Connues.TryRemove(exe, out _);

    static string? Lire(string exe, int taille)
    {
        try
        {
            var ressources = PEImage.FromFile(exe).Resources;
            if (ressources is null) return null;
            var images = IconResource.FromDirectory(ressources, IconType.Icon)?.Groups.SelectMany(g => g.Icons);
            // Une largeur de 0 vaut 256 pixels.
            var image = images?.OrderBy(i => Math.Abs((i.Width == 0 ? 256 : i.Width) - taille)).FirstOrDefault();
            if (image?.PixelData is null) return null;

            byte[] pixels = image.PixelData.WriteIntoArray();
            using var ico = new MemoryStream();
            using var ecriture = new BinaryWriter(ico);
            // En-tête ICONDIR : réservé, type 1 (icône), une image ; puis son ICONDIRENTRY.
            ecriture.Write((ushort)0);
            ecriture.Write((ushort)1);
            ecriture.Write((ushort)1);
            ecriture.Write(image.Width);
            ecriture.Write(image.Height);
            ecriture.Write(image.ColorCount);
            ecriture.Write((byte)0);
            ecriture.Write(image.Planes);
            ecriture.Write(image.BitsPerPixel);
            ecriture.Write(pixels.Length);
            ecriture.Write(6 + 16);
            ecriture.Write(pixels);
            ecriture.Flush();
            return "data:image/x-icon;base64," + Convert.ToBase64String(ico.ToArray());
        }
        catch { return null; }
    }
}
