/*
 * Turns a child's French request into English search words. The text is lower-cased and stripped
 * of accents, then looked up whole in a French-to-English table or in the set of its English
 * values. Failing that, it is looked up word by word, where only translatable or already-English
 * words survive.
 */
using System.Globalization;
using System.Text;

namespace ColoriageFacile;

/// <summary>Le mot clé anglais de ce qu'un enfant tape en français.</summary>
internal static class Traduction
{
    /// <summary>Sujets de coloriage : français sans accents → anglais.</summary>
    private static readonly Dictionary<string, string> Mots = new()
    {
        // animaux
        ["chat"] = "cat", ["chaton"] = "kitten", ["chien"] = "dog", ["chiot"] = "puppy", ["cheval"] = "horse",
        ["chevaux"] = "horse", ["poney"] = "pony", ["vache"] = "cow", ["cochon"] = "pig", ["mouton"] = "sheep",
        ["poule"] = "chicken", ["canard"] = "duck", ["lapin"] = "rabbit", ["souris"] = "mouse", ["oiseau"] = "bird",
        ["poisson"] = "fish", ["lion"] = "lion", ["tigre"] = "tiger", ["elephant"] = "elephant", ["girafe"] = "giraffe",
        ["singe"] = "monkey", ["ours"] = "bear", ["loup"] = "wolf", ["renard"] = "fox", ["hibou"] = "owl",
        ["chouette"] = "owl", ["papillon"] = "butterfly", ["abeille"] = "bee", ["coccinelle"] = "ladybug",
        ["escargot"] = "snail", ["tortue"] = "turtle", ["grenouille"] = "frog", ["serpent"] = "snake",
        ["dauphin"] = "dolphin", ["baleine"] = "whale", ["requin"] = "shark", ["pieuvre"] = "octopus",
        ["dinosaure"] = "dinosaur", ["licorne"] = "unicorn", ["dragon"] = "dragon", ["zebre"] = "zebra",
        ["panda"] = "panda", ["pingouin"] = "penguin", ["manchot"] = "penguin", ["ecureuil"] = "squirrel",
        // véhicules
        ["voiture"] = "car", ["camion"] = "truck", ["bus"] = "bus", ["train"] = "train", ["avion"] = "airplane",
        ["bateau"] = "boat", ["velo"] = "bicycle", ["moto"] = "motorcycle", ["tracteur"] = "tractor",
        ["fusee"] = "rocket", ["helicoptere"] = "helicopter", ["pompier"] = "firefighter",
        // personnages
        ["princesse"] = "princess", ["prince"] = "prince", ["roi"] = "king", ["reine"] = "queen",
        ["chevalier"] = "knight", ["fee"] = "fairy", ["sorciere"] = "witch", ["pirate"] = "pirate",
        ["clown"] = "clown", ["robot"] = "robot", ["sirene"] = "mermaid", ["bebe"] = "baby", ["famille"] = "family",
        ["enfant"] = "child", ["fille"] = "girl", ["garcon"] = "boy", ["astronaute"] = "astronaut",
        // nature
        ["fleur"] = "flower", ["arbre"] = "tree", ["feuille"] = "leaf", ["soleil"] = "sun", ["lune"] = "moon",
        ["etoile"] = "star", ["nuage"] = "cloud", ["arc-en-ciel"] = "rainbow", ["arc en ciel"] = "rainbow",
        ["mer"] = "sea", ["montagne"] = "mountain", ["maison"] = "house", ["chateau"] = "castle",
        // nourriture
        ["pomme"] = "apple", ["fraise"] = "strawberry", ["gateau"] = "cake", ["glace"] = "ice cream",
        ["fruit"] = "fruit", ["legume"] = "vegetable", ["bonbon"] = "candy",
        // fêtes
        ["noel"] = "christmas", ["pere noel"] = "santa claus", ["sapin"] = "christmas tree",
        ["bonhomme de neige"] = "snowman", ["renne"] = "reindeer", ["cadeau"] = "gift", ["paques"] = "easter",
        ["oeuf"] = "egg", ["cloche"] = "bell", ["halloween"] = "halloween", ["citrouille"] = "pumpkin",
        ["fantome"] = "ghost", ["sorcier"] = "wizard", ["squelette"] = "skeleton", ["chauve-souris"] = "bat",
        ["anniversaire"] = "birthday", ["coeur"] = "heart", ["mandala"] = "mandala",
    };

    /// <summary>
    /// Lets English input pass through: "dog" is not a key but it is a translation, so it is kept
    /// as is.
    /// </summary>
    private static readonly HashSet<string> Anglais = new(Mots.Values);

    /// <summary>Le texte sans ses accents (é → e, ç → c) ; la casse reste.</summary>
    public static string SansAccents(string s)
    {
        var b = new StringBuilder();
        // FormD splits "é" into "e" plus a combining accent, which is dropped, and FormC
        // recomposes the rest. Letters with no decomposition, such as "œ", stay unchanged, so
        // "œuf" does not become the key "oeuf".
        foreach (var c in s.Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) b.Append(c);
        return b.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>Le mot clé anglais ; "" quand rien ne se traduit (coloriages en général).</summary>
    public static string VersAnglais(string texte)
    {
        // Lower-casing first means keys only need lower-case forms: "Père Noël" becomes "pere
        // noel" and gives "santa claus".
        var t = SansAccents(texte.Trim().ToLowerInvariant());
        // Multi-word keys such as "bonhomme de neige" can only match here, because the split below
        // breaks them apart.
        if (Mots.TryGetValue(t, out var tout)) return tout;
        if (Anglais.Contains(t)) return t;
        // mot à mot : les mots connus, aussi au pluriel en s ou x, et ceux déjà anglais ; les autres tombent
        var gardes = new List<string>();
        // Splitting on apostrophes turns "l'arbre" into "l" and "arbre", which gives "tree". In
        // "un chat", "un" is unknown and dropped, so the result is "cat".
        foreach (var mot in t.Split(new[] { ' ', '\'' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // A trailing s or x is removed only if what remains is a key: "gateaux" becomes
            // "gateau", which gives "cake". The length check keeps a lone "s" from being tried as
            // an empty key.
            if (Mots.TryGetValue(mot, out var en)) gardes.Add(en);
            else if (mot.Length > 1 && mot[^1] is 's' or 'x' && Mots.TryGetValue(mot[..^1], out en)) gardes.Add(en);
            else if (Anglais.Contains(mot)) gardes.Add(mot);
        }
        // Repeated words are not merged, so "chat chat" gives "cat cat". Blank input, or input
        // with no known word, gives the empty string.
        return string.Join(" ", gardes);
    }
}
