/*
 * Checks image composition: VerticalImageMerger joins two vertically overlapping crops of one tall
 * synthetic page and refuses unrelated or differently wide inputs with a reason string, and
 * ParagonPairComposer stacks two images centred with a gap. Tall draws seeded random text lines,
 * so each seed and step gives a distinct, repeatable page.
 */
using System.Drawing;
using D4BuildGenerator.Recognition;

namespace D4BuildGenerator.Tests;

public class ImageCompositionTests
{
    /// <summary>
    /// Lines start at y 10 and stop before height − 40 so text never runs off the bottom; the seed
    /// fixes both the numbers and the x jitter of 20 to 59, so equal seeds give identical pixels.
    /// </summary>
    private static Bitmap Tall(int seed, int width = 400, int height = 1200, int step = 36)
    {
        var image = Frames.New(width, height);
        var random = new Random(seed);
        for (var y = 10; y < height - 40; y += step)
            Frames.Text(image, $"Line {y} rolls {random.Next(1000, 9999)} damage", 20 + random.Next(40), y, 18);
        return image;
    }

    [Fact]
    public void Two_overlapping_views_merge_back_to_the_whole()
    {
        using var whole = Tall(1);
        using var first = whole.Clone(new Rectangle(0, 0, 400, 700), whole.PixelFormat);
        // The second view starts at 480 and runs to 1200, so it shares rows 480 to 699 with the
        // first: a 220-row overlap at offset 480.
        using var second = whole.Clone(new Rectangle(0, 480, 400, 720), whole.PixelFormat);

        using var merged = VerticalImageMerger.TryMerge(first, second, out var attempt);

        Assert.NotNull(merged);
        Assert.True(attempt.Merged, attempt.ToString());
        Assert.Equal((480, 220), (attempt.Offset, attempt.Overlap));
        Assert.Equal(1200, merged.Image.Height);
        // Sampling every 7th row down one column checks that the seam reproduces the source pixels
        // without comparing all 1200 rows.
        for (var y = 0; y < 1200; y += 7)
            Assert.Equal(whole.GetPixel(150, y), merged.Image.GetPixel(150, y));
    }

    [Fact]
    public void Unrelated_views_and_unequal_widths_are_rejected_with_their_reason()
    {
        using var first = Tall(1);
        // Seed 2 with a 53-pixel step gives different text and spacing, so no offset should line
        // up.
        using var other = Tall(2, step: 53);
        using var narrow = Tall(1, width: 300);

        Assert.Null(VerticalImageMerger.TryMerge(first, other, out var unrelated));
        Assert.Null(VerticalImageMerger.TryMerge(first, narrow, out var unequal));

        Assert.False(unrelated.Merged);
        // Either reason is accepted, because unrelated views may be rejected at the edge count or
        // at the confidence step.
        Assert.Contains(unrelated.Reason, new[] { "confidence below threshold", "too few coincident edges" });
        Assert.Equal("unusable view sizes", unequal.Reason);
    }

    [Fact]
    public void A_paragon_pair_is_stacked_centred_with_a_gap()
    {
        using var top = Frames.New(100, 50);
        Frames.Fill(top, new Rectangle(0, 0, 100, 50), Color.Red);
        using var bottom = Frames.New(60, 30);
        Frames.Fill(bottom, new Rectangle(0, 0, 60, 30), Color.Blue);

        using var pair = ParagonPairComposer.Compose(top, bottom);

        // Height 82 is 50 + 30 plus a 2-pixel gap, and width is the wider image's 100. The
        // 60-pixel image sits at x 20 to 79 ((100 − 60) / 2 = 20), rows 50 and 51 are the black
        // gap, and the pixels beside the narrow image stay black.
        Assert.Equal(new Size(100, 82), pair.Size);
        Assert.Equal(Color.Red.ToArgb(), pair.GetPixel(99, 49).ToArgb());
        Assert.Equal(Color.Black.ToArgb(), pair.GetPixel(50, 51).ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), pair.GetPixel(20, 52).ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), pair.GetPixel(79, 81).ToArgb());
        Assert.Equal(Color.Black.ToArgb(), pair.GetPixel(19, 60).ToArgb());
        Assert.Equal(Color.Black.ToArgb(), pair.GetPixel(80, 60).ToArgb());
    }
}
