/*
 * Exercises OcrEngine.RunRegion on synthetic frames. It must read only the text inside the
 * requested window and report word boxes in whole-frame coordinates rather than crop coordinates.
 * With rotateGlyph set it must turn bottom-to-top text upright, and a window wholly outside the
 * frame must give an empty result.
 */
using System.Drawing;
using D4BuildGenerator.Ocr;
using D4BuildGenerator.Recognition;

namespace D4BuildGenerator.Tests;

public class OcrEngineTests
{
    [Fact]
    public void RunRegion_reads_only_the_window_with_boxes_in_frame_pixels()
    {
        using var frame = Frames.New(1280, 720);
        Frames.Text(frame, "Glyph Radius", 400, 300);
        Frames.Text(frame, "Strength Bonus", 400, 340);
        Frames.Text(frame, "Elsewhere Entirely", 900, 600);
        // A slightly padded box around the two text lines; boxes left relative to the crop at
        // (350, 250) would fall outside it, so the Contains check catches a missing offset.
        var text = new Rectangle(395, 295, 240, 80);
        using var ocr = new OcrEngine();

        var result = ocr.RunRegion(frame, new Rectangle(350, 250, 400, 200));

        Assert.Equal(["Glyph", "Radius", "Strength", "Bonus"], result.Words.Select(w => w.Text));
        Assert.All(result.Words, w => Assert.True(text.Contains(w.Box), $"{w.Text} at {w.Box}"));
        Assert.True(result.MeanConfidence > 50);
    }

    [Fact]
    public void RunRegion_turns_bottom_to_top_text_upright_and_maps_its_boxes_back()
    {
        using var frame = Frames.New(1280, 720);
        // Baselines run up from y 500: the glyphs fill x 400-460 and y 280-500.
        Frames.Text(frame, "Glyph Radius", 400, 500, upward: true);
        Frames.Text(frame, "Strength Bonus", 430, 500, upward: true);
        // Returned boxes must also stay taller than wide, which shows they were mapped back into
        // frame orientation rather than left in the upright image's axes.
        var text = new Rectangle(395, 270, 70, 235);
        using var ocr = new OcrEngine();

        var result = ocr.RunRegion(frame, new Rectangle(350, 100, 200, 450), rotateGlyph: true);

        Assert.Equal(["Glyph", "Radius", "Strength", "Bonus"], result.Words.Select(w => w.Text));
        Assert.All(result.Words, w => Assert.True(text.Contains(w.Box) && w.Box.Height > w.Box.Width, $"{w.Text} at {w.Box}"));
        // Read upright, the first word of a line stands lowest in the frame.
        Assert.True(result.Words[0].Box.Top > result.Words[1].Box.Bottom);
    }

    [Fact]
    public void RunRegion_outside_the_frame_reads_nothing()
    {
        using var frame = Frames.New(640, 480);
        Frames.Text(frame, "Glyph Radius", 100, 100);
        using var ocr = new OcrEngine();

        // The window starts past the right edge (x 700 of 640) and above the top, so its
        // intersection with the frame is empty.
        var result = ocr.RunRegion(frame, new Rectangle(700, -300, 200, 200));

        Assert.Empty(result.Words);
        Assert.Equal("", result.Text);
        // Mean confidence over no words is expected to be zero rather than the result of dividing
        // by a zero count.
        Assert.Equal(0, result.MeanConfidence);
    }
}
