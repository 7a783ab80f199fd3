/*
 * Draws one item tooltip in a gold double-framed panel, plus stray text elsewhere on the frame,
 * and processes it with no target. It checks that the name and type are read, that the crop snaps
 * out to the frame, and that the stray text stays outside it.
 */
using System.Drawing;
using D4BuildGenerator.Recognition;

namespace D4BuildGenerator.Tests;

public class EquipmentReadingTests
{
    [Fact]
    public void Reads_the_framed_tooltip_and_not_the_other_text()
    {
        using var frame = Frames.New();
        var panel = new Rectangle(700, 240, 450, 340);
        Frames.Panel(frame, panel);
        Frames.Text(frame, "HARLEQUIN CREST", 740, 280, 28, Frames.Gold);
        Frames.Text(frame, "Unique Helm", 740, 318);
        Frames.Text(frame, "800 Item Power", 740, 350);
        Frames.Text(frame, "1,250 Armor", 740, 390);
        Frames.Text(frame, "+12% Cooldown Reduction", 740, 422);
        Frames.Text(frame, "+20% Critical Strike Damage", 740, 454);
        Frames.Text(frame, "Character Stats", 1500, 90);
        Frames.Text(frame, "Press Escape to close", 90, 980);

        using var processor = new CaptureProcessor();
        using var result = processor.Process(frame);

        // The name drawn in capitals comes back in title case.
        Assert.Equal("Harlequin Crest", result.Name);
        Assert.Equal("Unique Helm", result.Type);
        // The frame lies beyond the detector's padding; the crop snaps out to it.
        Assert.Contains("+border", result.DetectionMethod);
        // The panel ends at 1150 and 580, so the region must reach within 15 px of its right edge
        // and 20 px of its bottom.
        Assert.True(panel.Contains(result.Region) && result.Region.Right > 1135 && result.Region.Bottom > 560, result.Region.ToString());
        Assert.False(result.Region.Contains(new Point(1500, 90)));
        Assert.False(result.Region.Contains(new Point(90, 980)));
    }
}
