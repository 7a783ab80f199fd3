/*
 * Draws dark frames with gold border strokes and checks how a tooltip crop snaps out to a border.
 * The reach outward depends on the section, the content-gap limit keeps a far bottom stroke out,
 * and talisman crops look for frame corners before falling back to the general refinement.
 */
using System.Drawing;
using D4BuildGenerator.Model;
using D4BuildGenerator.Recognition;

namespace D4BuildGenerator.Tests;

public class BorderRefinerTests
{
    private static readonly Rectangle Bounds = new(900, 400, 300, 200);
    private static readonly Rectangle Content = new(920, 420, 260, 150);

    [Fact]
    public void A_side_frame_beyond_the_usual_reach_is_found_for_paragon_only()
    {
        using var frame = Frames.New();
        // The frame's left edge stands 150 px left of the bounds: past 0.065 of the width, within 0.12.
        Frames.Panel(frame, Rectangle.FromLTRB(750, 380, 1220, 620));

        // The frame, bounds and content are the same for both calls; only the section kind
        // differs, so any difference in Left comes from the per-section reach.
        var paragon = CaptureProcessor.SnapBorder(frame, CaptureSectionKind.Paragon, Bounds, Content);
        var skills = CaptureProcessor.SnapBorder(frame, CaptureSectionKind.Skills, Bounds, Content);

        // The panel's outer stroke starts at x 750, so paragon lands within a few pixels of it.
        // Skills stay at most 10 px outside the bounds' left edge at 900.
        Assert.InRange(paragon.Left, 748, 762);
        Assert.True(skills.Left >= 890, skills.ToString());
    }

    [Fact]
    public void The_content_gap_limit_keeps_a_far_bottom_stroke_out()
    {
        using var frame = Frames.New();
        // A bottom stroke 110 px below the content, a dark groove above it.
        Frames.Fill(frame, Rectangle.FromLTRB(880, 680, 1220, 686), Frames.Gold);
        var luma = LumaField.From(frame);

        // The two calls differ only in maxContentGap. The content ends at 570, so the limited crop
        // stops by 634, while the open one reaches the stroke's top at 680.
        var limited = TooltipBorderRefiner.Refine(luma, 1920, 1080, Bounds, Content, margin: 0.065, maxContentGap: true, span: 0.06);
        var open = TooltipBorderRefiner.Refine(luma, 1920, 1080, Bounds, Content, margin: 0.065, maxContentGap: false, span: 0.06);

        Assert.True(limited.Bottom <= Content.Bottom + 64, limited.ToString());
        Assert.Equal(680, open.Bottom);
    }

    [Fact]
    public void A_talisman_tooltip_is_cropped_to_its_frame_corners()
    {
        using var frame = Frames.New();
        var panel = new Rectangle(760, 300, 430, 300);
        Frames.Panel(frame, panel);
        Frames.Text(frame, "SEAL OF THE SECOND", 800, 340, 26, Frames.Gold);
        Frames.Text(frame, "Legendary Talisman", 800, 376);
        Frames.Text(frame, "750 Item Power", 800, 408);
        Frames.Text(frame, "+8% Maximum Life", 800, 448);

        using var processor = new CaptureProcessor();
        // The hover at (975, 650) sits below the panel, whose bottom is at 600.
        using var result = processor.Process(frame, CaptureTarget.Talisman(new Point(975, 650)));

        Assert.Contains("+border", result.DetectionMethod);
        // The region must lie inside the panel's outer edge and still cover the panel inset by 8
        // px, which is the double stroke.
        Assert.True(panel.Contains(result.Region) && result.Region.Contains(Rectangle.Inflate(panel, -8, -8)), result.Region.ToString());
    }

    [Fact]
    public void A_talisman_without_a_findable_corner_falls_back_to_the_general_refinement()
    {
        using var frame = Frames.New();
        // Only a left stroke, 140 px out: no corner anywhere.
        Frames.Fill(frame, Rectangle.FromLTRB(756, 300, 762, 700), Frames.Gold);
        var luma = LumaField.From(frame);

        var talisman = TooltipBorderRefiner.RefineTalisman(luma, 1920, 1080, Bounds, Content);

        // With no corner to find, the talisman result equals Refine with the talisman's deep side
        // reach and the top band depth, and it still reaches the lone stroke at 756.
        Assert.Equal(TooltipBorderRefiner.Refine(luma, 1920, 1080, Bounds, Content,
            margin: ItemRegionDetector.TalismanSideReachDeepFrac, maxContentGap: true, span: ItemRegionDetector.TopBandDepthFrac), talisman);
        Assert.InRange(talisman.Left, 754, 762);
    }
}
