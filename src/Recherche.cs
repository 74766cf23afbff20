/*
 * Searches the Wikimedia Commons and Openverse image APIs for coloring-style pictures and
 * downloads them. A Recherche builds several pistes (one source, one query, one paging position)
 * from the keyword, and each SuivantsAsync call queries every open piste in parallel, interleaves
 * their answers, drops duplicates and numbers the results in order of arrival. Results are
 * filtered on unsuitable words and, for Openverse, on relevance, then turned into Resultat records
 * with author, license and thumbnail and large URLs, preferring Commons pre-sized thumbnails. All
 * HTTP goes through one shared HttpClient. Downloads from wikimedia.org hosts are serialized,
 * spaced out and paused after overload answers, and that pause also counts Commons pistes as done.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ColoriageFacile;

/// <summary>Une image trouvée.</summary>
public sealed class Resultat
{
    /// <summary>
    /// Built as the source prefix ("commons:" or "openverse:") followed by the source's own id.
    /// </summary>
    public string Id { get; set; } = "";
    public string Source { get; set; } = "";   // "Wikimedia Commons" ou "Openverse (Flickr)"
    public string Titre { get; set; } = "";
    public string Auteur { get; set; } = "";
    public string Licence { get; set; } = "";
    public string LienLicence { get; set; } = "";
    public string PageOrigine { get; set; } = "";
    public string Vignette { get; set; } = "";
    /// <summary>
    /// Left empty for Commons results; for Openverse it holds the announced thumbnail when it is
    /// https, otherwise the original.
    /// </summary>
    public string VignetteSecours { get; set; } = "";
    public string Grande { get; set; } = "";       // grande version
    /// <summary>
    /// The JsonIgnore properties exist only at run time and are left out of System.Text.Json
    /// serialization.
    /// </summary>
    [JsonIgnore] public double Note { get; set; } = double.NaN;
    [JsonIgnore] public Bitmap? Image { get; set; }
    [JsonIgnore] public bool EstDessin { get; set; }
    /// <summary>
    /// Set by SuivantsAsync from a per-search counter, so it keeps arrival order across successive
    /// batches.
    /// </summary>
    [JsonIgnore] public int Ordre { get; set; }

    /// <summary>
    /// An empty license is shown with a generic label.
    /// </summary>
    public string LicenceLisible => Licence == "" ? "licence libre" : Licence;
}

internal static class Internet
{
    /// <summary>HttpClient partagé : connexion persistante, décompression automatique,
    /// timeouts adaptés.</summary>
    public static readonly HttpClient Client = Creer();
    /// <summary>
    /// GZip and Deflate are decompressed transparently, and at most 6 connections are opened per
    /// host.
    /// </summary>
    private static HttpClient Creer()
    {
        var handler = new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            MaxConnectionsPerServer = 6
        };
        return new HttpClient(handler)
        {
            // Le timeout couvre l'envoi de la requête ET la lecture du corps (délai global).
            Timeout = TimeSpan.FromSeconds(40),
            DefaultRequestHeaders =
            {
                UserAgent = { new ProductInfoHeaderValue("ColoriageFacile", "1.0"),
                              new ProductInfoHeaderValue("(https://coloriage.example/)") },
                Accept = { new MediaTypeWithQualityHeaderValue("*/*") }
            }
        };
    }

    /// <summary>
    /// Returns true only for absolute URIs whose scheme is https; relative, http or unparsable
    /// strings give false.
    /// </summary>
    public static bool AdresseSure(string adresse) =>
        Uri.TryCreate(adresse, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps;

    /// <summary>
    /// Streams the body into a JsonDocument that the caller must dispose. A 429 status becomes
    /// TropDeDemandesException, with no delay attached, so callers can tell overload from other
    /// failures; any other non-success status throws from EnsureSuccessStatusCode.
    /// </summary>
    public static async Task<JsonDocument> JsonAsync(string adresse, CancellationToken ct)
    {
        using var r = await Client.GetAsync(adresse, HttpCompletionOption.ResponseHeadersRead, ct);
        if (r.StatusCode == (HttpStatusCode)429) throw new TropDeDemandesException();
        r.EnsureSuccessStatusCode();
        using var s = await r.Content.ReadAsStreamAsync();
        return await JsonDocument.ParseAsync(s, cancellationToken: ct);
    }

    /// <summary>Un seul envoi à la fois vers Commons : quand il signale une surcharge,
    /// toute nouvelle requête prolonge la limitation.</summary>
    private static readonly SemaphoreSlim fileWikimedia = new(1);
    /// <summary>
    /// Guards the read-modify-write updates of the two timestamps below.
    /// </summary>
    private static readonly object verrouPause = new();
    /// <summary>
    /// Earliest UTC time the next Commons download may start; each reserved slot pushes it 450 ms
    /// further.
    /// </summary>
    private static DateTime prochaineWikimedia = DateTime.MinValue;
    /// <summary>
    /// Until this UTC time, every Commons download fails at once with TropDeDemandesException.
    /// </summary>
    private static DateTime pauseWikimedia = DateTime.MinValue;
    private static bool EstWikimedia(Uri u) => u.Host.EndsWith("wikimedia.org", StringComparison.OrdinalIgnoreCase);
    public static bool WikimediaEnPause => DateTime.UtcNow < pauseWikimedia;

    public static async Task<byte[]> OctetsAsync(string adresse, CancellationToken ct)
    {
        // Non-https addresses are refused before anything is sent; other hosts skip the queue and
        // the spacing.
        if (!AdresseSure(adresse)) throw new InvalidOperationException("Adresse refusée");
        if (!EstWikimedia(new Uri(adresse))) return await LireAsync(adresse, ct);   // autres serveurs : partent tout de suite
        if (WikimediaEnPause) throw new TropDeDemandesException();
        await fileWikimedia.WaitAsync(ct);       // un seul envoi à la fois vers Commons,
        try
        {                                        // des envois espacés : la politique d'usage
            for (int essai = 0; ; essai++)       // demande de ne pas paralléliser
            {
                if (WikimediaEnPause) throw new TropDeDemandesException();
                TimeSpan attente;
                lock (verrouPause)
                {
                    var maintenant = DateTime.UtcNow;
                    // Slot reservation: if the last reservation ends 300 ms from now, this call
                    // waits 300 ms and the next slot is 750 ms away; if it is already past, the
                    // wait is zero and the next slot is now + 450 ms.
                    var prochain = prochaineWikimedia > maintenant ? prochaineWikimedia : maintenant;
                    prochaineWikimedia = prochain.AddMilliseconds(450);
                    attente = prochain - maintenant;
                }
                if (attente > TimeSpan.Zero) await Task.Delay(attente, ct);
                try { return await LireAsync(adresse, ct); }
                catch (TropDeDemandesException ex)
                {
                    // Uses the server's Retry-After delay when given, otherwise 1.5 s, 3 s and
                    // then 4.5 s for tries 0, 1 and 2.
                    var delai = ex.Attente ?? TimeSpan.FromSeconds(1.5 * (essai + 1));
                    // Gives up on a requested delay over 8 s or on the third 429. The pause then
                    // lasts that delay, or 60 s otherwise: Retry-After 20 s pauses 20 s, while
                    // three 429 answers without a header pause 60 s.
                    if (delai > TimeSpan.FromSeconds(8) || essai >= 2)
                    {
                        lock (verrouPause)
                        {
                            pauseWikimedia = DateTime.UtcNow + (delai > TimeSpan.FromSeconds(8) ? delai : TimeSpan.FromSeconds(60));
                        }
                        throw;
                    }
                    // Otherwise the next slot only moves later, never earlier, and the loop
                    // retries after it.
                    lock (verrouPause)
                    {
                        var nouveau = DateTime.UtcNow + delai;
                        if (nouveau > prochaineWikimedia) prochaineWikimedia = nouveau;
                    }
                }
            }
        }
        finally { fileWikimedia.Release(); }
    }

    /// <summary>
    /// Downloads the body into memory in 80 KB chunks. It stops early when Content-Length announces
    /// more than TailleMax, and again while reading when the length is missing or understated. On a
    /// 429, the Retry-After delta travels in the exception and is null when the header is absent or
    /// given as a date.
    /// </summary>
    private static async Task<byte[]> LireAsync(string adresse, CancellationToken ct)
    {
        using var r = await Client.GetAsync(adresse, HttpCompletionOption.ResponseHeadersRead, ct);
        if (r.StatusCode == (HttpStatusCode)429)
            throw new TropDeDemandesException { Attente = r.Headers.RetryAfter?.Delta };
        r.EnsureSuccessStatusCode();
        if (r.Content.Headers.ContentLength is { } taille && taille > TailleMax)
        {
            throw new InvalidOperationException("Image trop grosse");   // gardé-fou
        }
        using var s = await r.Content.ReadAsStreamAsync();
        using var ms = new MemoryStream();
        var tampon = new byte[81920];
        int n;
        while ((n = await s.ReadAsync(tampon, 0, tampon.Length, ct)) > 0)
        {
            ms.Write(tampon, 0, n);
            if (ms.Length > TailleMax) throw new InvalidOperationException("Image trop grosse");
        }
        return ms.ToArray();
    }
    /// <summary>
    /// 30 MiB, that is 31,457,280 bytes.
    /// </summary>
    public const long TailleMax = 30L * 1024 * 1024;
}

/// <summary>
/// Attente is null when the server gave no usable delay.
/// </summary>
internal sealed class TropDeDemandesException : Exception { public TimeSpan? Attente { get; init; } }

/// <summary>
/// The pistes, the duplicate set and the order counter carry over between successive SuivantsAsync
/// calls of one search.
/// </summary>
internal sealed class Recherche
{
    public string Texte { get; }
    public string Anglais { get; }   // mot clé traduit, ou le texte s'il est déjà en anglais
    public bool OpenversePause { get; private set; }
    /// <summary>
    /// A piste counts as done when closed, or while its source is paused.
    /// </summary>
    public bool Fini => pistes.All(p => p.Fini || (p.Commons ? Internet.WikimediaEnPause : OpenversePause));   // plus rien à attendre ni à demander

    private const int ParPage = 12;

    /// <summary>Termes exclus des recherches sur Commons.</summary>
    private const string ExclusionsCommons = " -nude -naked -nudity -erotic -sexual -genitals -penis -vagina -breasts -topless";

    /// <summary>Une requête sur une seule source, avec sa position dans les résultats.</summary>
    private sealed class Piste
    {
        public required bool Commons;
        public required string Requete;
        public int Position;
        public bool Fini;
    }
    private readonly List<Piste> pistes = new();
    /// <summary>
    /// Holds both file keys and "titre:" keys, case-insensitively, for the whole search, so later
    /// batches never repeat an earlier result.
    /// </summary>
    private readonly HashSet<string> deja = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> racines;
    private int ordre;

    /// <summary>
    /// For Commons, Position is a result offset starting at 0; for Openverse, it is a page number
    /// starting at 1, as the two request builders use them.
    /// </summary>
    public Recherche(string texte)
    {
        Texte = texte.Trim();
        Anglais = Traduction.VersAnglais(Texte);
        racines = Racines(Anglais, Texte);
        // With no keyword, only two generic pistes run.
        if (Anglais.Length == 0)   // aucun mot : coloriages en général
        {
            pistes.Add(new Piste { Commons = true, Requete = "coloring page", Position = 0 });
            pistes.Add(new Piste { Commons = false, Requete = "coloring page", Position = 1 });
            return;
        }
        // Six pistes alternate the two sources, each with its own query wording.
        pistes.Add(new Piste { Commons = true, Requete = Anglais + " coloring", Position = 0 });
        pistes.Add(new Piste { Commons = false, Requete = Anglais + " coloring page", Position = 1 });
        pistes.Add(new Piste { Commons = true, Requete = Anglais + " line art", Position = 0 });
        pistes.Add(new Piste { Commons = false, Requete = Anglais + " line art", Position = 1 });
        pistes.Add(new Piste { Commons = true, Requete = Anglais + " PSF", Position = 0 });
        pistes.Add(new Piste { Commons = false, Requete = Anglais + " clipart", Position = 1 });
    }

    /// <summary>Interlace les pistes : 1er résultat de chaque piste, puis le 2e, … ;
    /// les pistes encore actives sont interrogées en parallèle.</summary>
    public async Task<List<Resultat>> SuivantsAsync(CancellationToken ct)
    {
        // Finished pistes and pistes of a paused source are skipped. The inner ToList starts every
        // request before waiting, and each task catches its own errors, so WhenAll yields one list
        // per piste.
        var lots = await Task.WhenAll(pistes.Where(p => !p.Fini && (p.Commons ? !Internet.WikimediaEnPause : !OpenversePause)).ToList()
                                            .Select(p => p.Commons ? CommonsAsync(p, ct) : OpenverseAsync(p, ct)).ToList());
        ct.ThrowIfCancellationRequested();
        var paquet = new List<Resultat>();
        // Interleaving: with lots of sizes 3 and 1, the order is A0, B0, A1, A2. A result is kept
        // only when its file key and its source-plus-title key are both new, so one source's
        // same-titled files appear once.
        var max = lots.Length == 0 ? 0 : lots.Max(l => l.Count);
        for (int i = 0; i < max; i++)
            foreach (var lot in lots)
                if (i < lot.Count && deja.Add(Cle(lot[i])) && deja.Add("titre:" + lot[i].Source + "|" + lot[i].Titre))
                {
                    lot[i].Ordre = ordre++;
                    paquet.Add(lot[i]);
                }
        return paquet;
    }

    /// <summary>Dé-duplique par fichier, pas par URL : sur Commons une même image
    /// peut être servie sous des adresses différentes.</summary>
    private static string Cle(Resultat r)
    {
        // A thumbnail path such as .../commons/thumb/a/ab/Cat.svg/330px-Cat.svg.png and the
        // original .../commons/a/ab/Cat.svg both give "wm:Cat.svg"; other URLs use the full Grande
        // string as key.
        var m = Regex.Match(r.Grande, @"/commons/(?:thumb/)?[0-9a-f]/[0-9a-f]{2}/([^/?]+)");
        return m.Success ? "wm:" + Uri.UnescapeDataString(m.Groups[1].Value) : r.Grande;
    }

    /// <summary>Le titre parle-t-il du mot ? (en anglais ou en français, accents
    /// aplanis). Aucune racine → oui.</summary>
    private bool Pertinent(string titre)
    {
        if (racines.Count == 0) return true;
        // A substring test on 5-letter roots: the root "eleph" from "elephant" matches the title
        // "Elephants".
        var t = Traduction.SansAccents(titre.ToLowerInvariant());
        return racines.Any(t.Contains);
    }

    /// <summary>Racines de comparaison : les mots des deux versions, sans accents, de 3
    /// lettres et plus, hors mots de la requête ("coloring", "page", "line", "art",
    /// "clipart"), coupés à 5 lettres.</summary>
    private static List<string> Racines(params string[] textes) =>
        textes.SelectMany(x => Traduction.SansAccents(x.ToLowerInvariant()).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
              .Where(m => m.Length >= 3 && m is not "coloring" and not "page" and not "line" and not "art" and not "clipart")
              .Select(m => m.Length > 5 ? m[..5] : m).Distinct().ToList();

    /// <summary>Ce qu'un livre de coloriage pour enfants n'affiche pas.</summary>
    private static readonly string[] Interdits =
    { "nude", "naked", "nudity", "erotic", "sexual", " sex ", "genital", "penis", "vagina",
      "breast", "topless", "porn", " nu feminin", " nue " };

    /// <summary>
    /// Padding makes " sex ", " nue " and " nu feminin" match only as separate words, including at
    /// the start or end of the title.
    /// </summary>
    private static bool Convenable(string titre)
    {
        // espaces aux bords : " sex " ne doit pas matcher Sussex ni Essex
        var t = " " + Traduction.SansAccents(titre.ToLowerInvariant()) + " ";
        return !Interdits.Any(t.Contains);
    }

    /// <summary>
    /// Searches the file namespace (6) of Commons, 12 results per call, and reads the next offset
    /// from the continuation block.
    /// </summary>
    private async Task<List<Resultat>> CommonsAsync(Piste p, CancellationToken ct)
    {
        var liste = new List<Resultat>();
        try
        {
            // The file-type filter and the exclusion terms are added to the search text before
            // escaping.
            var requete = Uri.EscapeDataString(p.Requete + " filetype:bitmap|drawing" + ExclusionsCommons);
            var url = "https://commons.wikimedia.org/w/api.php?action=query&format=json&formatversion=2"
                    + $"&generator=search&gsrnamespace=6&gsrlimit={ParPage}&gsroffset={p.Position}&gsrsearch={requete}"
                    + "&prop=imageinfo&iiprop=url|extmetadata|mime|size&iiextmetadatafilter=LicenseShortName|Artist|LicenseUrl";
            using var doc = await Internet.JsonAsync(url, ct);
            var root = doc.RootElement;
            // A missing continuation block means this was the last page, so the piste closes while
            // its current results are still used.
            if (root.TryGetProperty("continue", out var cont) && cont.TryGetProperty("gsroffset", out var o))
                p.Position = o.GetInt32();
            else p.Fini = true;
            if (!root.TryGetProperty("query", out var q) || !q.TryGetProperty("pages", out var pages))
            {
                p.Fini = true; return liste;
            }
            // Les pages n'arrivent pas dans l'ordre de pertinence du générateur :
            // on les remet dans l'ordre de leur champ index.
            var meilleurs = new List<(int O, Resultat R)>();
            foreach (var page in pages.EnumerateArray())
            {
                if (!page.TryGetProperty("imageinfo", out var infos) || infos.GetArrayLength() == 0) continue;
                var ii = infos[0];
                var mime = Lire(ii, "mime");
                // Only these four MIME types are kept.
                if (mime is not ("image/jpeg" or "image/png" or "image/svg+xml" or "image/gif")) continue;   // photos et dessins vectoriels/GIF
                var titre = Lire(page, "title");
                // "File:Red_apple.png" becomes "Red apple".
                if (titre.StartsWith("File:")) titre = titre[5..];
                titre = Path.GetFileNameWithoutExtension(titre).Replace('_', ' ');
                if (!Convenable(titre)) continue;
                var grande = Lire(ii, "url").Split('?')[0];
                // Largeur connue : on ne demande pas plus gros que l'original.
                int larg = ii.TryGetProperty("width", out var jw) && jw.TryGetInt32(out var w) ? w : 0;
                bool svg = mime == "image/svg+xml";
                // Raster originals 330 px wide or less are skipped; an unknown width (0) is kept.
                if (!svg && larg > 0 && larg <= 330) continue;
                // Picks the largest standard width not above the original: a width of 1000 maps
                // the sizes to {330, 500, 960, 330}, giving 960, and an unknown width gives 330.
                int cible = svg ? 1280 : TaillesStandard.DefaultIfEmpty(330).Max(t => t <= larg ? t : 330);
                var vers = Reduite(grande, cible);
                var vers330 = Reduite(grande, 330);
                // Reduite returns null unless the URL is a direct Commons original on
                // upload.wikimedia.org, so such results are dropped.
                if (vers == null || vers330 == null) continue;
                // When extmetadata is absent, meta stays undefined and Meta returns "" for every
                // field.
                ii.TryGetProperty("extmetadata", out var meta);
                var r = new Resultat
                {
                    Id = "commons:" + Lire(page, "pageid"),
                    Source = "Wikimedia Commons",
                    Titre = titre,
                    Auteur = SansHtml(Meta(meta, "Artist")),
                    Licence = Meta(meta, "LicenseShortName"),
                    LienLicence = Meta(meta, "LicenseUrl"),
                    PageOrigine = Lire(ii, "descriptionurl"),
                    Vignette = vers330,
                    VignetteSecours = "",
                    Grande = vers
                };
                // A page without an index sorts after the others; OrderBy keeps their arrival
                // order.
                int i = page.TryGetProperty("index", out var io) ? io.GetInt32() : 999;
                meilleurs.Add((i, r));
            }
            liste.AddRange(meilleurs.OrderBy(t => t.O).Select(t => t.R));
        }
        catch (TropDeDemandesException) { }   // Commons surchargé : la piste reste ouverte pour le lot suivant
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { p.Fini = true; }
        // After a 429, the list is empty and Position is unchanged, so the next batch retries the
        // same offset. Cancelling ct propagates, while any other failure, such as an HttpClient
        // timeout, closes the piste.
        return liste;
    }

    /// <summary>Largeurs de miniatures standard : ne demander que celles que l'original
    /// atteint réellement.</summary>
    private static readonly int[] TaillesStandard = { 330, 500, 960, 1280 };

    private async Task<List<Resultat>> OpenverseAsync(Piste p, CancellationToken ct)
    {
        var liste = new List<Resultat>();
        try
        {
            // mature=false is sent, and the mature flag on each result is checked again below.
            var url = $"https://api.openverse.org/v1/images/?q={Uri.EscapeDataString(p.Requete)}&page_size={ParPage}&page={p.Position}&mature=false";
            using var doc = await Internet.JsonAsync(url, ct);
            var root = doc.RootElement;
            int pageMax = root.TryGetProperty("page_count", out var pc) ? pc.GetInt32() : 0;
            // Position moves on before the check: page 3 with page_count 3 gives 4 > 3 and closes
            // the piste, and a missing page_count closes it after the first page.
            p.Position++;
            if (p.Position > pageMax) p.Fini = true;
            if (!root.TryGetProperty("results", out var results)) { p.Fini = true; return liste; }
            foreach (var x in results.EnumerateArray())
            {
                if (x.TryGetProperty("mature", out var m) && m.ValueKind == JsonValueKind.True) continue;
                var titre = Lire(x, "title");
                // Unsuitable words are searched in the title and tag names, relevance only in the
                // title.
                if (!Convenable(titre + " " + Etiquettes(x)) || !Pertinent(titre)) continue;   // pas de contenu inapproprié ni hors sujet
                var grande = Lire(x, "url");
                if (!Internet.AdresseSure(grande)) continue;                 // image manquante ou lien non sécurisé
                var mini = Lire(x, "thumbnail");
                var lic = Lire(x, "license");
                var versionLic = Lire(x, "license_version");
                // "by-sa" with "4.0" gives "CC BY-SA 4.0", and Trim drops the trailing space when
                // the version is empty.
                var cc = lic switch
                {
                    "cc0" => "CC0 (domaine public)",
                    "pdm" => "Domaine public",
                    "" => "",
                    _ => ("CC " + lic.ToUpperInvariant() + " " + versionLic).Trim()
                };
                var src = Lire(x, "source");
                liste.Add(new Resultat
                {
                    Id = "openverse:" + Lire(x, "id"),
                    Source = "Openverse (" + Joli(src) + ")",
                    Titre = titre.Length > 0 ? titre : "Sans titre",
                    Auteur = Lire(x, "creator"),
                    Licence = cc,
                    LienLicence = Lire(x, "license_url"),
                    PageOrigine = Lire(x, "foreign_landing_url"),
                    Vignette = PetiteVersion(grande, mini),
                    VignetteSecours = Internet.AdresseSure(mini) ? mini : grande,
                    Grande = GrandeVersion(grande, x.TryGetProperty("width", out var ow) && ow.TryGetInt32(out var wo) ? wo : 0)
                });
            }
        }
        catch (TropDeDemandesException) { OpenversePause = true; }   // source épuisée : on la saute, Commons continue
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { p.Fini = true; }
        // A 429 sets OpenversePause for the rest of this search, since nothing resets it; the
        // piste stays open but is skipped by SuivantsAsync and counts as done in Fini.
        return liste;
    }

    /// <summary>Miniature : variante réduite du serveur d'images quand il y en a une,
    /// sinon la miniature annoncée, sinon l'original.</summary>
    private static string PetiteVersion(string grande, string miniature)
    {
        // Replaces a 1 or 2 character size suffix before .jpg or .png with "_n", or adds one:
        // "abc_b.jpg" becomes "abc_n.jpg" and "abc.png" becomes "abc_n.png"; other URLs come back
        // unchanged.
        if (grande.Contains("staticflickr.com"))
            return Regex.Replace(grande, @"(_[a-z0-9]{1,2})?\.(jpg|png)$", "_n.$2");
        var reduite = Reduite(grande, 330);
        return reduite ?? (Internet.AdresseSure(miniature) ? miniature : grande);
    }

    /// <summary>Grande version : la plus grande taille standard que l'original peut
    /// fournir (1280 pour les SVG ou si la largeur est inconnue), repli sur l'original.</summary>
    private static string GrandeVersion(string grande, int largeur)
    {
        // A width of 700 gives 500, while an SVG or an unknown width gives 1280; a non-Commons URL
        // falls back to the original.
        var cible = grande.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) || largeur <= 0 ? 1280
                  : TaillesStandard.DefaultIfEmpty(330).Max(t => t <= largeur ? t : 330);
        return Reduite(grande, cible) ?? grande;
    }

    /// <summary>Variante réduite Commons : /wikipedia/commons/thumb/a/ab/NOM/TAILLEpx-NOM
    /// (.png pour les SVG qu'on veut raster).</summary>
    private static string? Reduite(string original, int taille)
    {
        // Matches only direct originals without a query string; thumbnail paths return null.
        var m = Regex.Match(original, @"^https://upload\.wikimedia\.org/wikipedia/commons/([0-9a-f])/([0-9a-f]{2})/([^/?]+)$");
        if (!m.Success) return null;
        var nom = m.Groups[3].Value;
        // "Logo.svg" at 500 gives .../thumb/a/ab/Logo.svg/500px-Logo.svg.png on
        // thumb.wikimedia.org.
        var suffixe = nom.EndsWith(".svg", StringComparison.OrdinalIgnoreCase) ? ".png" : "";
        return $"https://thumb.wikimedia.org/wikipedia/commons/thumb/{m.Groups[1].Value}/{m.Groups[2].Value}/{nom}/{taille}px-{nom}{suffixe}";
    }

    /// <summary>
    /// Turns the Openverse source field into the label shown in parentheses, with underscores
    /// turned into spaces.
    /// </summary>
    private static string Joli(string s) => s switch
    {
        "flickr" => "Flickr",
        "wikimedia" => "Wikimedia",
        "rawpixel" => "rawpixel",
        "" => "divers",
        _ => s.Replace('_', ' ')
    };

    private static string Etiquettes(JsonElement x)
    {
        // Joins the tag names with spaces; missing or non-array tags give "".
        if (!x.TryGetProperty("tags", out var tags) || tags.ValueKind != JsonValueKind.Array) return "";
        return string.Join(" ", tags.EnumerateArray().Select(t => Lire(t, "name")));
    }

    /// <summary>
    /// Numbers come back as their raw text (as for pageid), while other kinds, missing properties
    /// and non-objects give "".
    /// </summary>
    private static string Lire(JsonElement e, string nom) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(nom, out var v)
            ? v.ValueKind switch { JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Number => v.GetRawText(), _ => "" }
            : "";

    /// <summary>
    /// Each extmetadata entry is an object whose text sits in its "value" field.
    /// </summary>
    private static string Meta(JsonElement meta, string nom) =>
        meta.ValueKind != JsonValueKind.Object || !meta.TryGetProperty(nom, out var v) ? "" : Lire(v, "value");

    private static string SansHtml(string html)
    {
        // Tags become spaces, entities are decoded, whitespace is collapsed, and the text is cut
        // to 120 characters plus an ellipsis.
        var t = Regex.Replace(html, @"<[^>]+>", " ");
        t = WebUtility.HtmlDecode(t);
        t = Regex.Replace(t, @"\s+", " ").Trim();
        return t.Length > 120 ? t[..120] + "…" : t;
    }
}
