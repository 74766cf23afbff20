/*
 * Runs Recherche and Internet end to end against Relais, so the expected counts and titles depend
 * on its catalogue.
 */
namespace ColoriageFacile.Tests;

/// <summary>Par Relais, le remplaçant des serveurs extérieurs (stubs/).</summary>
public class RechercheTests
{
    /// <summary>
    /// Fetches the remaining batches until Fini, failing after ten extra calls so a search that
    /// never ends cannot hang the test.
    /// </summary>
    static async Task<List<Resultat>> ToutAsync(Recherche r)
    {
        var tous = await r.SuivantsAsync(default);
        for (int appels = 0; !r.Fini && appels < 10; appels++) tous.AddRange(await r.SuivantsAsync(default));
        Assert.True(r.Fini);
        return tous;
    }

    [Fact]
    public async Task UnMotEntrelaceLesDeuxSourcesEtEcarteCeQuiEstRefuse()
    {
        var r = new Recherche("chat");
        var premier = await r.SuivantsAsync(default);
        // The first batch alternates its sources, with Commons first and Openverse second.
        Assert.Equal("Wikimedia Commons", premier[0].Source);
        Assert.StartsWith("Openverse", premier[1].Source);
        var tous = premier.Concat(await ToutAsync(r)).ToList();
        // Ordre must number the results 0, 1, 2 and so on with no gap across every batch,
        // including the first.
        Assert.Equal(Enumerable.Range(0, tous.Count), tous.Select(x => x.Ordre));
        // 13 sur Commons (ni la petite, ni le TIFF), 8 sur Openverse : ni le contenu pour adultes,
        // ni l'adresse http, ni l'étiquette refusée, ni le titre hors sujet, ni les doublons
        Assert.Equal(13, tous.Count(x => x.Source == "Wikimedia Commons"));
        Assert.Equal(21, tous.Count);
        Assert.DoesNotContain(tous, x => x.Titre is "Small cat coloring icon" or "Cat coloring scan" or "Cat coloring page for grown-ups"
                                       or "Cat coloring sheet" or "Cat drawing class" or "Tiger stripes outline");
        // Exactly one result may use the Commons file Cat_coloring_page.png, and the Flickr result
        // titled "Cat coloring page" must appear exactly once.
        Assert.Single(tous, x => x.Grande.Contains("/Cat_coloring_page.png/"));
        Assert.Single(tous, x => x.Source == "Openverse (Flickr)" && x.Titre == "Cat coloring page");
    }

    [Fact]
    public async Task UnTexteVideTrouveDesColoriagesEnGeneral()
    {
        // A blank query still returns results from both sources.
        var tous = await ToutAsync(new Recherche(" "));
        Assert.Contains(tous, x => x.Titre == "Santa Claus coloring page" && x.Source == "Wikimedia Commons");
        Assert.Contains(tous, x => x.Titre == "Rainbow coloring page" && x.Source == "Openverse (rawpixel)");
    }

    [Fact]
    public async Task InternetLitUneMiniatureCommonsEtRefuseHttp()
    {
        var octets = await Internet.OctetsAsync("https://thumb.wikimedia.org/wikipedia/commons/thumb/f/f5/Sleeping_cat_line_art.svg/330px-Sleeping_cat_line_art.svg.png", default);
        Assert.Equal(330, new Bitmap(new MemoryStream(octets)).Width);
        // An http address is refused with InvalidOperationException rather than fetched.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Internet.OctetsAsync("http://upload.wikimedia.org/wikipedia/commons/1/14/Cat_coloring_page.png", default));
    }
}
