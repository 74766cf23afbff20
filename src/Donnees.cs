using System.Security.Cryptography;
using System.Text;

namespace ColoriageFacile;

/// <summary>Les images téléchargées, gardées sur le disque.</summary>
internal static class Donnees
{
    internal static readonly string Dossier = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ColoriageFacile", "cache");

    /// <summary>Les octets de l'adresse : depuis le cache, sinon depuis Internet, puis gardés.</summary>
    public static async Task<byte[]> OctetsAsync(string adresse, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        var nom = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(adresse)).Select(o => o.ToString("x2")));
        var fichier = Path.Combine(Dossier, nom);
        if (File.Exists(fichier)) return File.ReadAllBytes(fichier);
        var octets = await Internet.OctetsAsync(adresse, ct);
        Directory.CreateDirectory(Dossier);
        File.WriteAllBytes(fichier, octets);
        return octets;
    }

    /// <summary>Efface les fichiers du cache écrits il y a plus de 30 jours ; ne lève jamais.</summary>
    public static void NettoyerVieuxCache()
    {
        try
        {
            foreach (var f in new DirectoryInfo(Dossier).EnumerateFiles())
                if (f.LastWriteTimeUtc < DateTime.UtcNow.AddDays(-30))
                    try { f.Delete(); } catch { }
        }
        catch { }
    }
}
