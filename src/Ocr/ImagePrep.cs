using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace D4BuildGenerator.Ocr;

/// <summary>
/// Upscale + grayscale + threshold. The single biggest OCR accuracy win for
/// small game text is binarizing to high-contrast black-on-white before
/// Tesseract sees it.
/// </summary>
public static class ImagePrep
{
    // R - max(G, B) margin for treating a pixel as red text, whose brightness
    // is then judged by its red channel instead of its luminance.
    private const int RedTextDominance = 100;

    /// <param name="scale">2x is the sweet spot for D4 item text.</param>
    /// <param name="threshold">0-255 luminance; text becomes black at or above this.</param>
    public static unsafe Bitmap Prepare(Bitmap src, float scale = 2f, byte threshold = 140)
    {
        // Truncated, e.g. 101 px wide at scale 1.5 gives 151.
        int w = (int)(src.Width * scale), h = (int)(src.Height * scale);
        var dst = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(dst))
        {
            // Bicubic smoothing makes soft glyph edges that the threshold then cuts cleanly.
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(src, 0, 0, w, h);
        }

        var rect = new Rectangle(0, 0, w, h);
        var data = dst.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
        try
        {
            byte* p0 = (byte*)data.Scan0;
            for (int y = 0; y < h; y++)
            {
                byte* row = p0 + y * data.Stride;
                for (int x = 0; x < w; x++)
                {
                    // Format24bppRgb stores pixels as blue, green, red, so px[2] is red.
                    byte* px = row + x * 3; // BGR
                    // Integer Rec. 601 luma, from 0 to 255.
                    int luma = (px[2] * 299 + px[1] * 587 + px[0] * 114) / 1000;
                    // Saturated red text is dim by luminance; its red channel
                    // carries its true brightness, so it is not lost to the
                    // threshold.
                    int redDominance = px[2] - Math.Max(px[1], px[0]);
                    // Inverts as well: light text on a dark background turns into black text on
                    // white.
                    byte v = (byte)((redDominance >= RedTextDominance ? Math.Max(luma, px[2]) : luma) >= threshold ? 0 : 255);
                    px[0] = px[1] = px[2] = v;
                }
            }
        }
        finally
        {
            dst.UnlockBits(data);
        }
        return dst;
    }
}
