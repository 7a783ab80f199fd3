using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;

namespace D4BuildGenerator.Tests;

/// <summary>Screenshots drawn for the tests: a dark game frame, framed tooltip panels and text.</summary>
internal static class Frames
{
    public static readonly Color Gold = Color.FromArgb(214, 176, 96);
    public static readonly Color White = Color.FromArgb(235, 235, 235);

    public static Bitmap New(int width = 1920, int height = 1080)
    {
        var frame = new Bitmap(width, height, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(frame);
        g.Clear(Color.FromArgb(22, 20, 24));
        return frame;
    }

    public static void Text(Bitmap frame, string text, int x, int y, float size = 22, Color? color = null, bool upward = false)
    {
        using var g = Graphics.FromImage(frame);
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using var font = new Font("DejaVu Sans", size, FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(color ?? White);
        if (upward)
        {
            // Bottom-to-top text, its baseline running up from (x, y).
            g.TranslateTransform(x, y);
            g.RotateTransform(-90);
            g.DrawString(text, font, brush, 0, 0);
            return;
        }
        g.DrawString(text, font, brush, x, y);
    }

    /// <summary>A dark tooltip panel inside a double gold frame: a 4 px outer stroke, a dark groove, a 3 px inner stroke.</summary>
    public static void Panel(Bitmap frame, Rectangle outer)
    {
        using var g = Graphics.FromImage(frame);
        g.SmoothingMode = SmoothingMode.None;
        using var gold = new SolidBrush(Gold);
        using var dark = new SolidBrush(Color.FromArgb(12, 10, 10));
        g.FillRectangle(gold, outer);
        g.FillRectangle(dark, Rectangle.Inflate(outer, -4, -4));
        g.FillRectangle(gold, Rectangle.Inflate(outer, -7, -7));
        g.FillRectangle(dark, Rectangle.Inflate(outer, -10, -10));
    }

    public static void Fill(Bitmap frame, Rectangle area, Color color)
    {
        using var g = Graphics.FromImage(frame);
        using var brush = new SolidBrush(color);
        g.FillRectangle(brush, area);
    }
}
