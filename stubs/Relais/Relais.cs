// Relais: the stand-in for the outside servers that Coloriage Facile reads (the Wikimedia Commons and
// Openverse APIs, and the image hosts), which can't be reached here. An HTTP proxy on 127.0.0.1, reached
// through https_proxy: it answers CONNECT, speaks TLS under the real host names with a certificate of
// its own CA, and serves the small catalogue of catalogue.tsv. Started by relais.sh.
// Arguments: port, catalogue, certificate (PFX), requests a minute per host (0: no limit).
using System.Drawing;
using System.Drawing.Imaging;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Relais;

/// <summary>Une image du catalogue.</summary>
internal sealed class Fiche
{
    public required int Rang;
    public required string Lieu, Fichier, Titre, Auteur, Licence, Version, Etiquettes, Marques;
    public required int Largeur, Hauteur;
    public bool Commons => Lieu == "commons";
    public string Id => new Guid(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Lieu + Fichier))).ToString();
    public string Miniature => $"https://api.openverse.org/v1/images/{Id}/thumb/";

    /// <summary>L'adresse de l'original : sur Commons, /x/xy/ d'après le MD5 du nom du fichier.</summary>
    public string Original()
    {
        var md5 = string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(Fichier)).Select(o => o.ToString("x2")));
        var adresse = Lieu switch
        {
            "flickr" => "https://live.staticflickr.com/65535/" + Fichier,
            "rawpixel" => "https://images.rawpixel.com/" + Fichier,
            _ => $"https://upload.wikimedia.org/wikipedia/commons/{md5[0]}/{md5.Substring(0, 2)}/{Fichier}"
        };
        return Marques.Contains("http") ? adresse.Replace("https:", "http:") : adresse;
    }

    public string PageOrigine => Lieu switch
    {
        "flickr" => "https://www.flickr.com/photos/" + Path.GetFileNameWithoutExtension(Fichier),
        "rawpixel" => "https://www.rawpixel.com/image/" + Path.GetFileNameWithoutExtension(Fichier),
        _ => "https://commons.wikimedia.org/wiki/File:" + Fichier
    };

    public string LienLicence => Licence switch
    {
        "cc0" => $"https://creativecommons.org/publicdomain/zero/{Version}/",
        "pdm" => $"https://creativecommons.org/publicdomain/mark/{Version}/",
        _ => $"https://creativecommons.org/licenses/{Licence}/{Version}/"
    };

    /// <summary>Les mots du titre, du nom du fichier et des étiquettes, en minuscules.</summary>
    public HashSet<string> Mots(bool titreSeul) => new(Regex.Split((titreSeul ? Titre : Titre + " " + Fichier + " " + Etiquettes).ToLowerInvariant(), @"[^\p{L}\p{N}]+"));
}

internal static class Programme
{
    static List<Fiche> catalogue = new();
    static X509Certificate2 certificat = null!;
    static int limite;
    static readonly Dictionary<string, Queue<DateTime>> envois = new();
    static readonly object pinceau = new();

    static void Main(string[] args)
    {
        catalogue = File.ReadAllLines(args[1]).Where(l => l.Length > 0 && l[0] != '#').Select((l, i) =>
        {
            var c = l.Split('\t');
            var lic = c[4].Split(' ');
            var taille = c[5].Split('x');
            return new Fiche
            {
                Rang = i, Lieu = c[0], Fichier = c[1], Titre = c[2], Auteur = c[3], Licence = lic[0], Version = lic.Length > 1 ? lic[1] : "",
                Largeur = int.Parse(taille[0]), Hauteur = int.Parse(taille[1]), Etiquettes = c[6], Marques = c.Length > 7 ? c[7] : ""
            };
        }).ToList();
        certificat = new X509Certificate2(args[2], "");
        limite = int.Parse(args[3]);
        var ecoute = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        ecoute.Start();
        while (true)
        {
            var client = ecoute.AcceptTcpClient();
            new Thread(() => { try { using (client) Servir(client.GetStream()); } catch { } }) { IsBackground = true }.Start();
        }
    }

    static string LireLigne(Stream s)
    {
        var octets = new List<byte>();
        int b;
        while ((b = s.ReadByte()) >= 0 && b != '\n') octets.Add((byte)b);
        return Encoding.ASCII.GetString(octets.ToArray()).TrimEnd('\r');
    }

    /// <summary>CONNECT hôte:443, puis TLS sous le nom de l'hôte, puis une requête GET.</summary>
    static void Servir(NetworkStream reseau)
    {
        var connect = LireLigne(reseau).Split(' ');
        while (LireLigne(reseau) != "") { }
        var hote = connect[1].Split(':')[0];
        var octets = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
        reseau.Write(octets, 0, octets.Length);
        using var tls = new SslStream(reseau);
        tls.AuthenticateAsServer(certificat);
        var requete = LireLigne(tls).Split(' ');
        while (LireLigne(tls) != "") { }
        var attente = Attente(hote);
        var (code, type, corps) = attente > 0 ? ("429 Too Many Requests", "text/plain", Encoding.ASCII.GetBytes("Too many requests"))
                                              : Repondre(hote, requete[1]);
        // Une requête par connexion : sous Mono, les tunnels de tous les hôtes comptent dans la même
        // limite de connexions au proxy, et des tunnels gardés ouverts la rempliraient.
        var entete = $"HTTP/1.1 {code}\r\nContent-Type: {type}\r\nContent-Length: {corps.Length}\r\nConnection: close\r\n"
                   + (attente > 0 ? $"Retry-After: {attente}\r\n" : "") + "\r\n";
        octets = Encoding.ASCII.GetBytes(entete);
        tls.Write(octets, 0, octets.Length);
        tls.Write(corps, 0, corps.Length);
    }

    static (string Code, string Type, byte[] Corps) Repondre(string hote, string cible)
    {
        var morceaux = cible.Split(new[] { '?' }, 2);
        var chemin = Uri.UnescapeDataString(morceaux[0]);
        var parametres = (morceaux.Length > 1 ? morceaux[1] : "").Split('&').Select(p => p.Split(new[] { '=' }, 2))
            .ToDictionary(p => p[0], p => p.Length > 1 ? Uri.UnescapeDataString(p[1].Replace('+', ' ')) : "");
        if (hote == "commons.wikimedia.org" && chemin == "/w/api.php") return Json(Commons(parametres));
        if (hote == "api.openverse.org" && chemin == "/v1/images/") return Json(Openverse(parametres));
        var (fiche, largeur) = Image(hote, chemin);
        if (fiche == null) return ("404 Not Found", "text/plain", Encoding.ASCII.GetBytes("Not found"));
        bool jpeg = Regex.IsMatch(chemin, @"\.jpe?g$", RegexOptions.IgnoreCase);
        return ("200 OK", jpeg ? "image/jpeg" : "image/png", Dessin(fiche, largeur, jpeg));
    }

    /// <summary>Secondes à attendre quand l'hôte a déjà reçu sa limite de requêtes dans la minute ; 0 sinon.</summary>
    static int Attente(string hote)
    {
        if (limite <= 0) return 0;
        lock (envois)
        {
            if (!envois.TryGetValue(hote, out var file)) envois[hote] = file = new Queue<DateTime>();
            while (file.Count > 0 && file.Peek() < DateTime.UtcNow.AddMinutes(-1)) file.Dequeue();
            if (file.Count >= limite) return (int)Math.Ceiling((file.Peek().AddMinutes(1) - DateTime.UtcNow).TotalSeconds);
            file.Enqueue(DateTime.UtcNow);
            return 0;
        }
    }

    static (string, string, byte[]) Json(object o) => ("200 OK", "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(o));

    /// <summary>Les fiches d'une source où sont tous les mots de la recherche ; "-mot" exclut,
    /// "filetype:" est passé. Les plus pertinentes (mots dans le titre) d'abord.</summary>
    static List<Fiche> Trouver(bool commons, string recherche)
    {
        // Terms starting with filetype: are dropped, so they filter nothing here, whereas Commons
        // search uses them to restrict results by file type. Each remaining term must be a whole
        // word of the title, file name or tags.
        var termes = recherche.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(t => !t.StartsWith("filetype:")).ToList();
        return catalogue.Where(f => f.Commons == commons).Where(f =>
        {
            var mots = f.Mots(false);
            return termes.All(t => t.StartsWith("-") ? !mots.Contains(t.Substring(1)) : mots.Contains(t));
        }).OrderByDescending(f => termes.Count(f.Mots(true).Contains)).ThenBy(f => f.Rang).ToList();
    }

    static object Commons(Dictionary<string, string> p)
    {
        // Only gsrsearch, gsroffset and gsrlimit are read, and any other parameter is ignored. If
        // one of these three is missing, the lookup throws and the connection closes without an
        // HTTP reply, where the real API answers with an error in JSON.
        var tous = Trouver(true, p["gsrsearch"]);
        int debut = int.Parse(p["gsroffset"]), nombre = int.Parse(p["gsrlimit"]);
        var pages = tous.Skip(debut).Take(nombre).Select((f, i) => new
        {
            pageid = 1000 + f.Rang,
            ns = 6,
            title = "File:" + f.Fichier,
            index = debut + i + 1,
            imageinfo = new[] { new
            {
                url = f.Original(),
                descriptionurl = f.PageOrigine,
                mime = Path.GetExtension(f.Fichier).ToLowerInvariant() switch
                {
                    ".png" => "image/png", ".jpg" => "image/jpeg", ".svg" => "image/svg+xml", ".tif" => "image/tiff", _ => "application/octet-stream"
                },
                width = f.Largeur,
                height = f.Hauteur,
                extmetadata = new Dictionary<string, object>
                {
                    ["Artist"] = new { value = $"<a href=\"https://commons.wikimedia.org/wiki/User:{f.Auteur.Replace(' ', '_')}\">{f.Auteur}</a>" },
                    ["LicenseShortName"] = new { value = f.Licence switch { "cc0" => "CC0", "pdm" => "Public domain", _ => $"CC {f.Licence.ToUpperInvariant()} {f.Version}" } },
                    ["LicenseUrl"] = new { value = f.LienLicence }
                }
            } }
        }).OrderBy(x => x.pageid).ToList();   // comme Commons : les pages par identifiant, le rang dans index
        var reponse = new Dictionary<string, object> { ["batchcomplete"] = true, ["query"] = new { pages } };
        if (debut + nombre < tous.Count) reponse["continue"] = new Dictionary<string, object> { ["gsroffset"] = debut + nombre, ["continue"] = "gsroffset||" };
        return reponse;
    }

    static object Openverse(Dictionary<string, string> p)
    {
        // Only q, page and page_size are read, so Openverse filters such as license or source
        // change nothing. A missing one closes the connection without a reply.
        var tous = Trouver(false, p["q"]);
        int page = int.Parse(p["page"]), taille = int.Parse(p["page_size"]);
        return new
        {
            result_count = tous.Count,
            page_count = (tous.Count + taille - 1) / taille,
            page_size = taille,
            page,
            results = tous.Skip((page - 1) * taille).Take(taille).Select(f => new
            {
                id = f.Id,
                title = f.Titre,
                url = f.Original(),
                thumbnail = f.Miniature,
                license = f.Licence,
                license_version = f.Version,
                license_url = f.LienLicence,
                creator = f.Auteur,
                source = f.Lieu,
                foreign_landing_url = f.PageOrigine,
                width = f.Largeur,
                height = f.Hauteur,
                tags = f.Etiquettes.Split(' ').Select(t => new { name = t }),
                mature = f.Marques.Contains("mature")
            })
        };
    }

    /// <summary>La fiche d'une adresse d'image et la largeur demandée : l'original, une réduction
    /// Commons NNNpx-, la variante _n de Flickr (320 px) ou la miniature d'Openverse.</summary>
    static (Fiche?, int) Image(string hote, string chemin)
    {
        var adresse = "https://" + hote + chemin;
        var reduite = Regex.Match(adresse, @"^https://thumb\.wikimedia\.org/wikipedia/commons/thumb/(.+)/(\d+)px-(.+)$");
        foreach (var f in catalogue)
        {
            var original = f.Original();
            if (adresse == original) return (f, f.Largeur);
            if (f.Lieu == "flickr" && adresse == Regex.Replace(original, @"\.(jpg|png)$", "_n.$1")) return (f, 320);
            if (adresse == f.Miniature) return (f, Math.Min(600, f.Largeur));
            if (reduite.Success && original == "https://upload.wikimedia.org/wikipedia/commons/" + reduite.Groups[1].Value
                && (reduite.Groups[3].Value == f.Fichier || reduite.Groups[3].Value == f.Fichier + ".png"))
                return (f, int.Parse(reduite.Groups[2].Value));
        }
        return (null, 0);
    }

    /// <summary>Un dessin au trait à la largeur demandée : contours noirs sur blanc, le titre écrit dedans.</summary>
    static byte[] Dessin(Fiche f, int largeur, bool jpeg)
    {
        // libgdiplus n'écrit pas du texte depuis plusieurs fils à la fois sans planter
        lock (pinceau) return DessinSeul(f, largeur, jpeg);
    }

    static byte[] DessinSeul(Fiche f, int largeur, bool jpeg)
    {
        // Every image, original or reduced, is this same frame with two ellipses and the title,
        // drawn at the requested width and the catalogue's aspect ratio. It is not the picture the
        // real host serves.
        int hauteur = Math.Max(1, largeur * f.Hauteur / f.Largeur);
        using var image = new Bitmap(largeur, hauteur);
        using (var g = Graphics.FromImage(image))
        using (var trait = new Pen(Color.Black, Math.Max(2, largeur / 120)))
        using (var police = new Font(FontFamily.GenericSansSerif, Math.Max(6, largeur / 18f), GraphicsUnit.Pixel))
        {
            g.Clear(Color.White);
            g.DrawRectangle(trait, largeur / 20, hauteur / 20, largeur * 9 / 10, hauteur * 9 / 10);
            g.DrawEllipse(trait, largeur / 4, hauteur / 3, largeur / 2, hauteur / 2);
            g.DrawEllipse(trait, largeur * 3 / 8, hauteur * 5 / 12, largeur / 4, hauteur / 4);
            g.DrawString(f.Titre, police, Brushes.Black, new RectangleF(largeur / 10f, hauteur / 10f, largeur * 0.8f, hauteur / 4f),
                new StringFormat { Alignment = StringAlignment.Center });
        }
        using var flux = new MemoryStream();
        image.Save(flux, jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
        return flux.ToArray();
    }
}
