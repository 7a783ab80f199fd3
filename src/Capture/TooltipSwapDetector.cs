using System.Drawing;
using D4BuildGenerator.Recognition;

namespace D4BuildGenerator.Capture;

// A tooltip that is already on screen and stays put is not news, and looking at
// the whole window would treat every scroll change as though the pointer had
// reached a new slot. This compares only the region the tooltip can occupy.
public static class TooltipSwapDetector
{
    // The region the pointer could leave a tooltip in: the read window at the
    // old hover point and at the new one, clipped to the frame.
    public static Rectangle ParagonArea(Size frame, Point previousHover, Point hover)
    {
        // The window size comes from the paragon reader's settings, so the compared region matches
        // what is read.
        var settings = ParagonRegionDetector.RegionSettings;
        var area = Rectangle.Union(
            HoverAnchoredRegion.WindowFor(settings, frame, previousHover),
            HoverAnchoredRegion.WindowFor(settings, frame, hover));
        // If neither window overlaps the frame, the area is empty.
        area.Intersect(new Rectangle(Point.Empty, frame));
        return area;
    }

    /// <summary>
    /// Only the given area is compared, so changes outside it do not count as a new tooltip.
    /// </summary>
    public static bool ShowsNewTooltip(Bitmap previousShot, Bitmap shot, Rectangle area)
        => ScrollEffectDetector.HasVisibleChange(previousShot, shot, area);
}
