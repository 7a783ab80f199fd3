/*
 * Checks the capture pipeline end to end on synthetic frames built by Frames. CaptureProcessor
 * runs against skill, paragon and glyph targets, and each test asserts the name, type, detection
 * method string and crop region it reports. The last three tests call the region detector, crop
 * normalizer and footer trimmer directly with fixed sizes, so their geometry can be checked
 * exactly.
 */
using System.Drawing;
using D4BuildGenerator.Ocr;
using D4BuildGenerator.Recognition;

namespace D4BuildGenerator.Tests;

public class SkillAndParagonReadingTests
{
    [Fact]
    public void Reads_a_skill_tooltip_above_the_hovered_slot()
    {
        using var frame = Frames.New();
        Frames.Panel(frame, new Rectangle(780, 640, 400, 300));
        Frames.Text(frame, "WHIRLWIND", 820, 680, 28, Frames.Gold);
        Frames.Text(frame, "Core Skill", 820, 718);
        Frames.Text(frame, "Rapidly attack surrounding", 820, 760);
        Frames.Text(frame, "enemies for heavy damage", 820, 792);
        Frames.Text(frame, "Lucky Hit Chance 20%", 820, 834);
        // Distractor text far from the hovered slot, outside the tooltip panel the crop should
        // cover.
        Frames.Text(frame, "Inventory", 100, 100);

        using var processor = new CaptureProcessor();
        using var result = processor.Process(frame, CaptureTarget.Skill(new Point(960, 1000)));

        Assert.Equal("Whirlwind", result.Name);
        Assert.Equal("Skill", result.Type);
        Assert.StartsWith("skill-region", result.DetectionMethod);
        // The rectangle spans the gold title at y 680 down past the last body line at 834, so the
        // crop must hold every tooltip line.
        Assert.True(result.Region.Contains(new Rectangle(820, 680, 300, 180)), result.Region.ToString());
    }

    [Fact]
    public void Reads_a_paragon_node_and_stops_its_crop_above_the_footer()
    {
        using var frame = Frames.New();
        Frames.Panel(frame, new Rectangle(850, 480, 270, 250));
        Frames.Text(frame, "Rare Node", 880, 530, 24, Frames.Gold);
        Frames.Text(frame, "+10 Strength", 880, 562);
        Frames.Text(frame, "+4% Damage", 880, 594);
        // The footer hint sits well below the body lines, leaving a gap after the +4% Damage line
        // at y 594.
        Frames.Text(frame, "Press Ctrl to compare", 880, 690, 18);

        using var processor = new CaptureProcessor();
        using var result = processor.Process(frame, CaptureTarget.Paragon(new Point(960, 720)));

        Assert.Equal("Rare Node", result.Name);
        Assert.Equal("Paragon", result.Type);
        Assert.Contains("+footer", result.DetectionMethod);
        // The bottom must fall between the last body line and the footer text at y 690, so the
        // crop ends above the footer.
        Assert.InRange(result.Region.Bottom, 615, 688);
    }

    [Fact]
    public void A_glyph_read_upright_as_nothing_is_read_again_turned()
    {
        using var frame = Frames.New();
        // Bottom-to-top lines above the hovered glyph, side by side.
        string[] lines = ["Glyph Radius Bonus", "Strength Bonus Now", "Damage Bonus Here", "Armor Bonus Again"];
        // Columns step 34 px right from x 900, so the four turned lines span x 900 to about 1002
        // and end at y 860, above the hover at y 900.
        for (var i = 0; i < lines.Length; i++)
            Frames.Text(frame, lines[i], 900 + i * 34, 860, 22, upward: true);

        using var processor = new CaptureProcessor();
        using var result = processor.Process(frame, CaptureTarget.ParagonGlyph(new Point(960, 900)));

        Assert.StartsWith("paragon-region", result.DetectionMethod);
        // Read upright, the turned lines yield no text, so the method string must record a second,
        // turned scan.
        Assert.Contains("+rescan", result.DetectionMethod);
        Assert.True(result.Region.IntersectsWith(new Rectangle(900, 680, 125, 180)), result.Region.ToString());
    }

    [Fact]
    public void Too_few_words_above_the_skill_fall_back_to_the_full_frame()
    {
        var frame = new Size(1920, 1080);
        // Only two words lie above the hover, too few for the detector to take as a tooltip.
        OcrWord[] words = [new("Whirlwind", 95, new Rectangle(820, 700, 150, 24)), new("Skill", 95, new Rectangle(820, 740, 60, 20))];

        var region = SkillRegionDetector.Detect(frame, words, new Point(960, 1000));

        // The fallback is the whole frame, starting at the origin.
        Assert.Equal(new Rectangle(Point.Empty, frame), region.Bounds);
        Assert.Equal("full-frame (no tooltip text above the hovered skill)", region.Method);
    }

    [Fact]
    public void Skill_crops_grow_to_a_tooltip_and_stay_inside_the_frame()
    {
        var frame = new Size(1920, 1080);

        var grown = SkillCropNormalizer.Normalize(frame, new Rectangle(900, 500, 100, 100));
        var atEdge = SkillCropNormalizer.Normalize(frame, new Rectangle(1850, 1000, 60, 60));
        var large = new Rectangle(100, 100, 500, 600);

        // The 100 by 100 crop centred on (950, 550) grows to 364 by 280 around the same centre:
        // 950 − 182 = 768 and 550 − 140 = 410.
        Assert.Equal(new Rectangle(768, 410, 364, 280), grown);
        // Grown around (1880, 1030), it would pass the frame edge, so it is shifted back until its
        // right and bottom meet 1920 and 1080.
        Assert.Equal(new Rectangle(1556, 800, 364, 280), atEdge);
        // A crop already larger than 364 by 280 in both directions comes back unchanged.
        Assert.Equal(large, SkillCropNormalizer.Normalize(frame, large));
    }

    [Fact]
    public void A_crop_without_a_quiet_band_below_the_content_keeps_its_footer()
    {
        using var frame = Frames.New(400, 300);
        // A flat gray fill leaves no quiet band below the content rectangle, so the trimmer has no
        // place to cut.
        Frames.Fill(frame, new Rectangle(0, 0, 400, 300), Color.FromArgb(200, 200, 200));
        var crop = new Rectangle(50, 50, 300, 200);

        var trimmed = TooltipFooterTrimmer.Trim(LumaField.From(frame), 400, 300, crop, new Rectangle(60, 60, 200, 100));

        Assert.Equal(crop, trimmed);
    }
}
