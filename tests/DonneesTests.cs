/*
 * Exercises the disk cache on the current user's real cache folder, so running these tests wipes
 * that folder.
 */
using System.Security.Cryptography;
using System.Text;

namespace ColoriageFacile.Tests;

public class DonneesTests
{
    [Fact]
    public void NettoyerVieuxCacheEffaceLesVieuxFichiersSeulement()
    {
        if (Directory.Exists(Donnees.Dossier)) Directory.Delete(Donnees.Dossier, true);
        Donnees.NettoyerVieuxCache();   // pas de dossier : pas d'erreur
        Directory.CreateDirectory(Donnees.Dossier);
        var vieux = Path.Combine(Donnees.Dossier, "vieux");
        var frais = Path.Combine(Donnees.Dossier, "frais");
        File.WriteAllText(vieux, "");
        File.WriteAllText(frais, "");
        // 31 and 29 days sit one day either side of the 30-day limit, so only vieux is old enough
        // to be deleted.
        File.SetLastWriteTimeUtc(vieux, DateTime.UtcNow.AddDays(-31));
        File.SetLastWriteTimeUtc(frais, DateTime.UtcNow.AddDays(-29));
        Donnees.NettoyerVieuxCache();
        Assert.False(File.Exists(vieux));
        Assert.True(File.Exists(frais));
    }

    [Fact]
    public async Task OctetsAsyncTelechargeUneFoisPuisLitLeCache()
    {
        var adresse = "https://thumb.wikimedia.org/wikipedia/commons/thumb/1/14/Cat_coloring_page.png/330px-Cat_coloring_page.png";
        using var sha = SHA256.Create();
        var fichier = Path.Combine(Donnees.Dossier, string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(adresse)).Select(o => o.ToString("x2"))));
        File.Delete(fichier);
        var octets = await Donnees.OctetsAsync(adresse, default);
        Assert.Equal(330, new Bitmap(new MemoryStream(octets)).Width);
        Assert.Equal(octets, File.ReadAllBytes(fichier));
        // Overwriting the cached file with three bytes proves the second call reads the cache,
        // since a fresh download would return the image again.
        File.WriteAllBytes(fichier, new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, await Donnees.OctetsAsync(adresse, default));
    }
}
