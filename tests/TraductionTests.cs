/*
 * Checks VersAnglais on phrases, accents, plurals, English input and unknown words, and checks
 * that SansAccents keeps case.
 */
namespace ColoriageFacile.Tests;

public class TraductionTests
{
    [Fact]
    public void VersAnglaisTraduitOuGardeLesMotsConnus()
    {
        Assert.Equal("cat", Traduction.VersAnglais("chat"));
        Assert.Equal("elephant", Traduction.VersAnglais("Éléphant"));
        Assert.Equal("cat", Traduction.VersAnglais("chats"));
        // "gâteaux" needs both steps: accent removal, then removal of the x plural.
        Assert.Equal("cake", Traduction.VersAnglais("gâteaux"));
        Assert.Equal("santa claus", Traduction.VersAnglais("Père Noël"));
        Assert.Equal("dog", Traduction.VersAnglais("dog"));
        Assert.Equal("cat", Traduction.VersAnglais("un chat"));
        Assert.Equal("", Traduction.VersAnglais("bonjour"));
        Assert.Equal("Garcon naif ete", Traduction.SansAccents("Garçon naïf été"));
    }
}
