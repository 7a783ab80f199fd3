using System.Drawing;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// Ends a paragon crop at the node's text when the crop runs on into a footer.
/// </summary>
public static class TooltipFooterTrimmer
{
    /// <summary>
    /// Walking down from the content's bottom, the first band of quiet rows across the crop ends
    /// the tooltip: the bottom moves up to it plus a small pad, never above the content. Without
    /// such a band the crop comes back unchanged.
    /// </summary>
    internal static Rectangle Trim(ILumaField luma, int frameW, int frameH, Rectangle crop, Rectangle content)
    {
        // Rows are judged as the icon extender judges them, with the paragon settings.
        var s = IconOverhang.Paragon;
        int xs = Math.Clamp(crop.Left, 0, frameW - 1);
        int xe = Math.Clamp(crop.Right, xs + 1, frameW);
        int start = Math.Max(content.Bottom, crop.Top);
        int end = Math.Min(crop.Bottom, frameH);

        Span<int> scratch = xe - xs <= 4096 ? stackalloc int[xe - xs] : new int[xe - xs];
        int quiet = 0;
        for (int y = start; y < end; y++)
        {
            if (TooltipIconExtender.BrightEnd(luma, y, xs, xe, scratch) >= s.QuietLuma) { quiet = 0; continue; }
            if (++quiet < s.QuietRun) continue;

            // y - quiet + 1 is the band's first row.
            int bottom = Math.Max(content.Bottom, y - quiet + 1 + (int)(frameH * s.PadFrac));
            return bottom < crop.Bottom ? Rectangle.FromLTRB(crop.Left, crop.Top, crop.Right, bottom) : crop;
        }

        return crop;
    }
}
