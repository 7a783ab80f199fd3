using System.Drawing;
using D4BuildGenerator.Ocr;

namespace D4BuildGenerator.Recognition;

/// <summary>Lets the detected bounds reach above an icon in its own column.</summary>
/// <remarks>
/// The search is: starting at the icon, a horizontal corridor spanning the icon's column, the
/// contiguous run of non-quiet rows going up, i.e. the icon art plus whatever text rides above
/// it. The bounds only grow upward; left and right stay as they were. The run only counts once
/// a row in it is bright, so a stretch of near-black within reach is not mistaken for an overhang.
/// </remarks>
public static class TooltipIconExtender
{
    public static Rectangle Extend(Bitmap frame, Rectangle bounds, Point icon)
        => Extend(IconOverhang.Skill, LumaField.From(frame), frame.Width, frame.Height, bounds, icon);

    internal static Rectangle Extend(IconOverhangSettings s, ILumaField g, int frameW, int frameH, Rectangle bounds, Point icon)
    {
        int band = (int)(frameW * s.BandHalfWidthFrac);
        int xs = Math.Clamp(icon.X - band, 0, frameW - 1);
        int xe = Math.Clamp(icon.X + band, 1, frameW);
        int width = xe - xs;
        // Frames narrower than about 210 pixels at the Skill fraction give a corridor under 8
        // columns, and the bounds are returned unchanged.
        if (width < 8) return bounds;

        int floor = Math.Max(0, bounds.Top - (int)(frameH * s.ReachFrac));

        // Brightness of a row's corridor is a top quantile, not the maximum, so one bright pixel
        // on a row is not evidence that the row is tooltip.
        Span<int> scratch = width <= 4096 ? stackalloc int[width] : new int[width];
        int quiet = 0, run = 0;
        bool seen = false;
        for (int y = Math.Min(bounds.Top - 1, frameH - 1); y >= floor; y--)
        {
            if (BrightEnd(g, y, xs, xe, scratch) >= s.QuietLuma) { quiet = 0; seen = true; continue; }

            // run becomes the row just above the topmost content row, so run + 1 is the new
            // content top.
            if (quiet++ == 0) run = y;                           // first quiet row above a content run
            if (quiet < s.QuietRun) continue;                    // a quiet row, not yet the end of the run
            // If the quiet rows come before any bright row, nothing rides above the icon and the
            // bounds stay as they were.
            if (!seen) return bounds;                            // no bright band within reach

            // For example, frameH 1080 with PadFrac 0.003 keeps 3 rows above the content.
            int top = Math.Max(0, run + 1 - (int)(frameH * s.PadFrac));
            return top < bounds.Top ? Rectangle.FromLTRB(bounds.Left, top, bounds.Right, bounds.Bottom) : bounds;
        }

        // If content runs all the way to the reach limit, it never ends in a quiet run, so the
        // bounds are left unchanged.
        return bounds;
    }

    internal static int BrightEnd(ILumaField g, int y, int xs, int xe, Span<int> scratch)
    {
        int i = 0;
        for (int x = xs; x < xe; x++) scratch[i++] = g[x, y];
        scratch.Sort();
        // This is the 90th percentile: for 72 columns the index is 64, so up to seven brighter
        // pixels are ignored.
        return scratch[(int)(scratch.Length * 0.90)];
    }
}
