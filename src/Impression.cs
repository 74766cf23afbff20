/*
 * Prints one image on a single page through the system print dialog. The image is scaled to fit
 * inside 40-unit margins without distortion and centered. If the user cancels the dialog, nothing
 * is printed, and a failure while printing is reported in a warning box instead of being thrown.
 */
using System.Drawing.Printing;
using System.Windows.Forms;

namespace ColoriageFacile;

/// <summary>Imprime une image par la boîte d'impression du système.</summary>
internal static class Impression
{
    public static void Imprimer(IWin32Window parent, Image image, string titre)
    {
        using var doc = new PrintDocument { DocumentName = "Coloriage Facile : " + titre };
        // Landscape is used only when the image is strictly wider than tall, so a square image
        // stays portrait.
        doc.DefaultPageSettings.Landscape = image.Width > image.Height;
        doc.DefaultPageSettings.Margins = new Margins(40, 40, 40, 40);
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            var zone = e.MarginBounds;
            // The smaller ratio keeps the whole image inside the margins: a 1500x1000 image in a
            // 750x1000 zone gives min(0.5, 1.0) = 0.5, so it is drawn at 750x500, 250 units below
            // the zone top.
            double echelle = Math.Min(zone.Width / (double)image.Width, zone.Height / (double)image.Height);
            int w = (int)(image.Width * echelle), h = (int)(image.Height * echelle);
            g.DrawImage(image, zone.X + (zone.Width - w) / 2, zone.Y + (zone.Height - h) / 2, w, h);
            e.HasMorePages = false;
        };
        using var boite = new PrintDialog { Document = doc, UseEXDialog = true, AllowSomePages = false };
        if (boite.ShowDialog(parent) != DialogResult.OK) return;
        try { doc.Print(); }
        catch (Exception ex)
        {
            MessageBox.Show(parent, "L'imprimante n'a pas répondu. Vérifiez qu'elle est allumée et branchée, puis réessayez.\n\n" + ex.Message,
                "Coloriage Facile", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
