using System.Drawing;
using System.Drawing.Imaging;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// Stacks two paragon board captures into one image, each centred horizontally, with a small
/// gap between them on a plain backdrop.
/// </summary>
public static class ParagonPairComposer
{
    private static readonly Color Backdrop = Color.Black;

    // Gap between the two captures as a fraction of the composite width (at least 2 px).
    private const double GapFrac = 0.012;

    public static Bitmap Compose(Bitmap top, Bitmap bottom)
    {
        var width = Math.Max(top.Width, bottom.Width);
        // For example, a 1000 px wide composite gets a 12 px gap.
        var gap = Math.Max(2, (int)Math.Round(width * GapFrac));
        var height = top.Height + gap + bottom.Height;
        // The caller owns the returned bitmap. On failure it is disposed before the exception is
        // rethrown.
        var composite = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        try
        {
            using var g = Graphics.FromImage(composite);
            g.Clear(Backdrop);
            // Centring uses integer division, so an odd width difference leaves the extra backdrop
            // column on the right.
            g.DrawImageUnscaled(top, (width - top.Width) / 2, 0);
            g.DrawImageUnscaled(bottom, (width - bottom.Width) / 2, top.Height + gap);
            return composite;
        }
        catch
        {
            composite.Dispose();
            throw;
        }
    }
}
