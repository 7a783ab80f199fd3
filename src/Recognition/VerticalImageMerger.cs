/*
 * Stitches two equal-width screenshots of a vertically scrolled view into one taller bitmap. Each
 * view becomes per-row bitsets of strong luminance gradients taken at every second column inside a
 * side inset. Each offset of the second view below the first is then scored by how far coincident
 * edges exceed chance. The best offset, if it is confident and well supported, is joined at the
 * row of the overlap with the fewest edges nearby. On every return, TryMerge sets attempt to the
 * outcome, the reason and the best candidate it found.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace D4BuildGenerator.Recognition;
public sealed record VerticalMergeResult(Bitmap Image, int OverlapHeight, int SecondViewOffset, int SeamY, double Confidence) : IDisposable
{
    /// <summary>
    /// The result owns the merged bitmap, so disposing the result frees it.
    /// </summary>
    public void Dispose() => Image.Dispose();
}

public static class VerticalImageMerger
{
    private const int EdgeThreshold = 70;
    private const int SampleStep = 2;
    private const double MinimumConfidence = 0.35;
    private const int MinimumIntersection = 100;

    public static VerticalMergeResult? TryMerge(Bitmap first, Bitmap second, out MergeAttempt attempt)
    {
        attempt = new MergeAttempt(false, "unusable view sizes", -1, 0, 0, 0d);
        if (first.Width != second.Width || first.Width < 40 ||
            first.Height < MinimumIntersection || second.Height < MinimumIntersection) return null;

        int w = first.Width;
        // The inset skips the side columns, and outerGuard drops rows at both ends of each
        // overlap. For example, width 800 gives an inset of max(12, 25) = 25, and heights 1000 and
        // 900 give an outerGuard of max(24, 49) = 49.
        int inset = Math.Max(12, w / 32), outerGuard = Math.Max(24, Math.Min(first.Height, second.Height) * 11 / 200);
        int minOverlap = Math.Max(MinimumIntersection, Math.Min(first.Height, second.Height) * 3 / 20);
        // n is the number of sampled columns, rounded up. With w = 800 and inset 25, n = 751 / 2 =
        // 375.
        int n = (w - 2 * inset + SampleStep - 1) / SampleStep;
        if (n <= 0) return null;

        var a = EdgeRowBits(first, inset, n, out int[] pop1, out int words);
        var b = EdgeRowBits(second, inset, n, out int[] pop2, out _);

        int bestOffset = -1, bestOverlap = 0, bestIntersection = 0;
        double bestConfidence = 0d;
        // offset is the row of the first view where the second view's top lands, so every
        // candidate keeps at least minOverlap shared rows.
        for (int offset = 0; offset <= first.Height - minOverlap; offset++)
        {
            int overlap = Math.Min(second.Height, first.Height - offset);
            int start = outerGuard, end = overlap - outerGuard;
            if (end <= start) continue;

            int intersection = 0, s1 = 0, s2 = 0, support = 0;
            for (int y = start; y < end; y += SampleStep)
            {
                int ao = (offset + y) * words, bo = y * words;
                for (int i = 0; i < words; i++) intersection += BitOperations.PopCount(a[ao + i] & b[bo + i]);
                s1 += pop1[offset + y];
                s2 += pop2[y];
                support += n;
            }

            // expected is the intersection that independent edges would give by chance. Confidence
            // scales the excess over chance by its maximum, min(s1, s2). For example, s1 = 400, s2
            // = 300 and support = 3000 give expected = 40, and an intersection of 200 then scores
            // 160 / 260 ≈ 0.62.
            double expected = support == 0 ? 0d : (double)s1 * s2 / support;
            double denominator = Math.Min(s1, s2);
            double confidence = denominator <= expected ? 0d : (intersection - expected) / (denominator - expected);
            if (confidence > bestConfidence) { bestConfidence = confidence; bestOffset = offset; bestOverlap = overlap; bestIntersection = intersection; }
        }

        string? rejection = bestOffset < 0 ? "no candidate offset"
            : bestConfidence < MinimumConfidence ? "confidence below threshold"
            : bestIntersection < MinimumIntersection ? "too few coincident edges" : null;
        if (rejection != null)
        {
            attempt = new MergeAttempt(false, rejection, bestOffset, bestOverlap, bestIntersection, bestConfidence);
            return null;
        }

        // Split the overlap where both views have the fewest edges nearby, so the seam falls on
        // quiet background rather than through text.
        int seam = FindQuietSeam(pop1, pop2, bestOffset, bestOverlap);
        // Rows of the second view from the seam down are drawn over the first view, and the first
        // view's pixels stay above the seam.
        int secondDraw = bestOffset + seam;
        int height = Math.Max(first.Height, bestOffset + second.Height);

        var result = new Bitmap(w, height, PixelFormat.Format24bppRgb);
        try
        {
            if (first.HorizontalResolution > 0 && first.VerticalResolution > 0)
                result.SetResolution(first.HorizontalResolution, first.VerticalResolution);

            using var graphics = Graphics.FromImage(result);
            // SourceCopy replaces the destination pixels instead of blending with them.
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            graphics.DrawImageUnscaled(first, 0, 0);

            var source = new Rectangle(0, seam, w, second.Height - seam);
            var destination = new Rectangle(0, secondDraw, w, source.Height);
            graphics.DrawImage(second, destination, source, GraphicsUnit.Pixel);
            attempt = new MergeAttempt(true, "ok", bestOffset, bestOverlap, bestIntersection, bestConfidence);
            return new VerticalMergeResult(result, bestOverlap, bestOffset, secondDraw, bestConfidence);
        }
        catch
        {
            // The half-built bitmap is freed here, because no caller will receive it.
            result.Dispose();
            throw;
        }
    }

    private static ulong[] EdgeRowBits(Bitmap image, int sideInset, int sampleCount, out int[] rowPop, out int wordsPerRow)
    {
        var luma = LumaField.From(image);
        int height = image.Height;
        wordsPerRow = (sampleCount + 63) / 64;
        var bits = new ulong[height * wordsPerRow];
        rowPop = new int[height];

        // Edge rows are skipped because the vertical gradient needs a row above and a row below,
        // so their rowPop stays 0.
        for (int y = 1; y < height - 1; y++)
        {
            int row = y * wordsPerRow, count = 0;
            for (int i = 0; i < sampleCount; i++)
            {
                int x = sideInset + i * SampleStep;
                int horizontal = Math.Abs(luma[x + 1, y] - luma[x - 1, y]);
                int vertical = Math.Abs(luma[x, y + 1] - luma[x, y - 1]);
                if (horizontal + vertical <= EdgeThreshold) continue;

                // Sample i sets bit i % 64 of word i / 64 in its row.
                bits[row + (i >> 6)] |= 1UL << (i & 63);
                count++;
            }
            rowPop[y] = count;
        }

        return bits;
    }

    private static int FindQuietSeam(int[] firstRowPop, int[] secondRowPop, int offset, int overlap)
    {
        // The seam is searched in the middle three fifths of the overlap and at least 8 rows from
        // its ends, so the ±3 window stays inside it. An overlap of 500 gives the range 100 to
        // 400.
        int from = Math.Max(8, overlap / 5);
        int to = Math.Min(overlap - 8, overlap * 4 / 5);
        int best = overlap / 2, bestScore = int.MaxValue;

        for (int y = from; y <= to; y++)
        {
            int score = 0;
            for (int d = -3; d <= 3; d++) score += firstRowPop[offset + y + d] + secondRowPop[y + d];
            if (score < bestScore) { bestScore = score; best = y; }
        }

        return best;
    }

    public readonly record struct MergeAttempt(bool Merged, string Reason, int Offset, int Overlap, int Intersection, double Confidence)
    {
        public override string ToString() => Merged
            ? $"merged: offset={Offset} overlap={Overlap} confidence={Confidence:P1}"
            : $"rejected ({Reason}): bestOffset={Offset} bestOverlap={Overlap} " +
              $"intersection={Intersection} (min {MinimumIntersection}) " +
              $"confidence={Confidence:P1} (min {MinimumConfidence:P1})";
    }
}
