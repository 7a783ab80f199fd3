/*
 * Checks TooltipSwapDetector. ParagonArea joins the windows around two hover points and clips the
 * result to the frame. ShowsNewTooltip compares two frames only inside that area.
 */
using System.Drawing;
using D4BuildGenerator.Capture;

namespace D4BuildGenerator.Tests;

public class TooltipSwapDetectorTests
{
    private static readonly Size FrameSize = new(1920, 1080);

    /// <summary>
    /// At (960, 700) the window is x 845 to 1075 and y 484 to 663, and at (1160, 800) it is x 1045
    /// to 1275 and y 584 to 763; their union gives the first expected rectangle.
    /// </summary>
    [Fact]
    public void ParagonArea_spans_the_windows_at_both_hovers_clipped_to_the_frame()
    {
        // Paragon windows: 115 px either side, from 216 to 37 px above the hover.
        Assert.Equal(Rectangle.FromLTRB(845, 484, 1275, 763), TooltipSwapDetector.ParagonArea(FrameSize, new Point(960, 700), new Point(1160, 800)));
        // Near the corner the windows reach left 30 − 115 = −85 and top 80 − 216 = −136, which
        // clipping raises to 0.
        Assert.Equal(Rectangle.FromLTRB(0, 0, 145, 63), TooltipSwapDetector.ParagonArea(FrameSize, new Point(30, 100), new Point(30, 80)));
    }

    [Fact]
    public void Only_a_visible_change_inside_the_area_shows_a_new_tooltip()
    {
        var area = TooltipSwapDetector.ParagonArea(FrameSize, new Point(960, 700), new Point(960, 700));
        using var before = Frames.New();
        Frames.Text(before, "Rare Node", 880, 520);
        Frames.Text(before, "+10 Strength", 880, 560);

        // Each clone keeps the same tooltip, so only the added text or pixels differ from before.
        using var outside = (Bitmap)before.Clone();
        Frames.Text(outside, "Inventory is full", 100, 100);
        using var noise = (Bitmap)before.Clone();
        // Twenty white pixels in one row fall inside the area yet must not count as a new tooltip.
        for (var i = 0; i < 20; i++) noise.SetPixel(900 + i, 600, Color.White);
        using var changed = Frames.New();
        Frames.Text(changed, "Magic Node", 880, 520);
        Frames.Text(changed, "+6% Armor", 880, 560);

        Assert.False(TooltipSwapDetector.ShowsNewTooltip(before, outside, area));
        Assert.False(TooltipSwapDetector.ShowsNewTooltip(before, noise, area));
        Assert.True(TooltipSwapDetector.ShowsNewTooltip(before, changed, area));
    }
}
