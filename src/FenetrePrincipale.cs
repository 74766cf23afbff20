/*
 * Main window: a search builds a Recherche from the typed text, SuivantsAsync fetches batches from
 * it, and each result becomes a clickable tile whose image loads through the disk cache. One
 * CancellationTokenSource is shared by every load. A new search cancels it and replaces it, so any
 * work still running for the old search drops its results instead of touching the cleared window.
 * Clicking a tile fills the credits and shows the thumbnail at once, then swaps in the large image
 * if that tile is still the chosen one.
 */
using System.Diagnostics;

namespace ColoriageFacile;

/// <summary>La fenêtre : le mot en haut, les vignettes à gauche, le coloriage choisi à droite.</summary>
internal sealed class FenetrePrincipale : Form
{
    private readonly TextBox mot = new() { Width = 320 };
    private readonly Button chercher = new() { Text = "Chercher", AutoSize = true };
    private readonly Label etat = new() { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    private readonly FlowLayoutPanel vignettes = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly Button plus = new() { Text = "Plus d'images", Dock = DockStyle.Bottom, Height = 32, Enabled = false };
    private readonly PictureBox apercu = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
    private readonly Label credits = new() { AutoSize = true };
    private readonly LinkLabel lienOrigine = new() { Text = "Page d'origine", AutoSize = true, Visible = false };
    private readonly LinkLabel lienLicence = new() { Text = "Licence", AutoSize = true, Visible = false };
    private readonly Button imprimer = new() { Text = "Imprimer", AutoSize = true, Enabled = false };
    private readonly ToolTip bulles = new();
    /// <summary>
    /// Null until the first search. SuivantsAsync relies on ChercherAsync having set it, and the
    /// Plus button stays disabled until then.
    /// </summary>
    private Recherche? recherche;
    private CancellationTokenSource annulation = new();
    private Resultat? choisi;
    /// <summary>
    /// True while a batch is being fetched, so DireEtat keeps Plus disabled and a click cannot
    /// start a second batch of the same search.
    /// </summary>
    private bool enCours;

    public FenetrePrincipale(string[] args)
    {
        Text = "Coloriage Facile";
        Size = new Size(1100, 750);
        mot.Text = string.Join(" ", args);
        AcceptButton = chercher;
        var haut = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6) };
        haut.Controls.AddRange(new Control[] { mot, chercher, etat });
        var bas = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, Padding = new Padding(6) };
        bas.Controls.AddRange(new Control[] { credits, lienOrigine, lienLicence, imprimer });
        var partage = new SplitContainer { Dock = DockStyle.Fill };
        partage.Panel1.Controls.AddRange(new Control[] { vignettes, plus });
        partage.Panel2.Controls.AddRange(new Control[] { apercu, bas });
        Controls.AddRange(new Control[] { partage, haut });
        partage.SplitterDistance = 560;
        chercher.Click += async (_, _) => await ChercherAsync();
        plus.Click += async (_, _) => await SuivantsAsync();
        // The ! holds because printing and both links only become available in Choisir, which sets
        // choisi first. ChercherAsync clears choisi and disables them in the same UI step.
        imprimer.Click += (_, _) => Impression.Imprimer(this, apercu.Image, choisi!.Titre);
        lienOrigine.LinkClicked += (_, _) => Process.Start(choisi!.PageOrigine);
        lienLicence.LinkClicked += (_, _) => Process.Start(choisi!.LienLicence);
    }

    protected override async void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Runs the search given on the command line once the window is visible. With no arguments
        // the box is empty and nothing is fetched.
        if (mot.Text.Length > 0) await ChercherAsync();
    }

    public void Montrer()
    {
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        BringToFront();
        Activate();
    }

    /// <summary>Nouvelle recherche : celle en cours est annulée, ses résultats jetés.</summary>
    private async Task ChercherAsync()
    {
        // Cancelling before replacing the source makes every fetch and thumbnail load of the
        // previous search see its own token cancelled and discard its result.
        annulation.Cancel();
        annulation = new CancellationTokenSource();
        vignettes.Controls.Clear();
        choisi = null;
        apercu.Image = null;
        credits.Text = "";
        lienOrigine.Visible = lienLicence.Visible = imprimer.Enabled = false;
        recherche = new Recherche(mot.Text);
        await SuivantsAsync();
    }

    private async Task SuivantsAsync()
    {
        // The search and the token are read before the first await. If a new search starts
        // meanwhile, this call keeps its own, now cancelled, pair and exits instead of mixing
        // batches.
        var r = recherche!;
        var ct = annulation.Token;
        enCours = true;
        plus.Enabled = false;
        etat.Text = "Recherche en cours…";
        List<Resultat> lot;
        // The extra check also discards a batch that completed just as the search was cancelled.
        try { lot = await r.SuivantsAsync(ct); ct.ThrowIfCancellationRequested(); }
        catch (OperationCanceledException) { return; }
        // Cleared before the thumbnails load, so Plus can be enabled while they are still
        // downloading.
        enCours = false;
        // les vignettes se chargent ensemble : Internet espace déjà les envois vers Commons
        var chargements = lot.Select(x => VignetteAsync(x, ct)).ToList();
        // VignetteAsync adds its tile before its first await, so every tile of the batch is
        // already counted here. After all the loads, failed tiles are gone and the second call
        // gives the final count, for example 20 then 18.
        DireEtat(r);
        await Task.WhenAll(chargements);
        // Skipped after cancellation, because the new search now owns the status text.
        if (!ct.IsCancellationRequested) DireEtat(r);
    }

    private void DireEtat(Recherche r)
    {
        var n = vignettes.Controls.Count;
        // 0 gives the not-found text, 1 gives "1 coloriage", and 3 gives "3 coloriages".
        var texte = n == 0 ? "Aucun coloriage trouvé" : n + " coloriage" + (n > 1 ? "s" : "");
        if (Internet.WikimediaEnPause) texte += ". Wikimedia Commons demande une pause : réessayez plus tard";
        if (r.OpenversePause) texte += ". Openverse demande une pause : réessayez plus tard";
        etat.Text = texte;
        plus.Enabled = !r.Fini && !enCours;
    }

    private async Task VignetteAsync(Resultat r, CancellationToken ct)
    {
        // Tiles are added in batch order before any download, so their order does not depend on
        // which image arrives first.
        var tuile = new PictureBox { Size = new Size(160, 160), SizeMode = PictureBoxSizeMode.Zoom, BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand };
        bulles.SetToolTip(tuile, r.Titre);
        tuile.Click += (_, _) => Choisir(r);
        vignettes.Controls.Add(tuile);
        r.Image = await ImageAsync(r.Vignette, ct);
        // An empty VignetteSecours means there is no fallback address.
        if (r.Image == null && r.VignetteSecours != "") r.Image = await ImageAsync(r.VignetteSecours, ct);
        if (ct.IsCancellationRequested) return;
        if (r.Image != null) tuile.Image = r.Image;
        else { vignettes.Controls.Remove(tuile); tuile.Dispose(); }
    }

    private static async Task<Bitmap?> ImageAsync(string adresse, CancellationToken ct)
    {
        // Any failure yields null, whether it comes from the network, the cache or bytes that
        // cannot be decoded. The MemoryStream is left open because GDI+ reads from it for the
        // Bitmap's whole lifetime.
        try { return new Bitmap(new MemoryStream(await Donnees.OctetsAsync(adresse, ct))); }
        catch { return null; }
    }

    /// <summary>Montre la vignette tout de suite, puis la grande version quand elle arrive.</summary>
    private async void Choisir(Resultat r)
    {
        choisi = r;
        apercu.Image = r.Image;
        credits.Text = $"{r.Titre}\nAuteur : {r.Auteur}\nLicence : {r.LicenceLisible}\nSource : {r.Source}";
        lienOrigine.Visible = r.PageOrigine != "";
        lienLicence.Visible = r.LienLicence != "";
        imprimer.Enabled = true;
        var grande = await ImageAsync(r.Grande, annulation.Token);
        // The choisi == r check stops a slow large image from an earlier click from replacing the
        // current one.
        if (grande != null && choisi == r) apercu.Image = grande;
    }
}
