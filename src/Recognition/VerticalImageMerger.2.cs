using System.Drawing;
using System.Drawing.Imaging;
using D4BuildGenerator.Vision;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// Stitches two equal-width captures of one scrollable view into a single
/// image, or says it cannot and why. Failing to merge must never degrade
/// into a wrong merge.
///
/// The overlap is chosen by maximizing agreement between the two edge maps,
/// then checked for enough coinciding edges before the shared rows are
/// resolved at a quiet seam.
/// </summary>
public static class VerticalImageMerger
{
    // Sum of horizontal and vertical luma differences above which a pixel
    // counts as an edge.
    private const int EdgeThreshold = 70;

    // Only every SampleStep-th column, and every SampleStep-th row of an
    // overlap, is compared.
    private const int SampleStep = 2;

    /// <summary>
    /// Lowest chance-corrected agreement the best overlap must reach before it is trusted.
    /// </summary>
    private const double MinimumConfidence = 0.35;

    // Smallest usable view height and overlap, and fewest coinciding edges
    // that verify an overlap.
    private const int MinimumIntersection = 100;

    /// <summary>Explains a merge decision for the diagnostic log.</summary>
    public readonly record struct MergeAttempt(
        bool Merged,
        string Reason,
        int Offset,
        int Overlap,
        int Intersection,
        double Confidence)
    {
        public override string ToString()
        {
            if (!Merged)
                return $"rejected ({Reason}): bestOffset={Offset} bestOverlap={Overlap} " +
                       $"intersection={Intersection} (min {MinimumIntersection}) " +
                       $"confidence={Confidence:P1} (min {MinimumConfidence:P1})";
            return $"merged: offset={Offset} overlap={Overlap} " +
                   $"confidence={Confidence:P1}";
        }
    }

    public static VerticalMergeResult? TryMerge(
            Bitmap first, Bitmap second, out VerticalImageMerger.MergeAttempt attempt)
    {
        // Preset so every early return leaves the caller a rejection to log.
        attempt = new MergeAttempt(false, "unusable view sizes", -1, 0, 0, 0);
        if (first.Width != second.Width || first.Width < 40 ||
            first.Height < MinimumIntersection || second.Height < MinimumIntersection)
        {
            return null;
        }

        int width = first.Width;
        // Side columns are skipped so scrollbars and frame borders never vote; the inset also
        // keeps x - 1 and x + 1 inside the image.
        int sideInset = Math.Max(12, width / 32);
        // Rows at each end of a candidate overlap that are left out of its score.
        int margin = Math.Max(24, Math.Min(first.Height, second.Height) * 11 / 200);
        // A shorter claim is not verifiable.
        int minOverlap = Math.Max(MinimumIntersection,
                                  Math.Min(first.Height, second.Height) * 3 / 20);
        // Ceiling division, e.g. width 640 gives inset 20 and (600 + 1) / 2 = 300 samples.
        int sampleCount = (width - 2 * sideInset + SampleStep - 1) / SampleStep;
        if (sampleCount <= 0) { return null; }

        int[] firstRowPop;
        int[] secondRowPop;
        var firstBits = EdgeRowBits(first, sideInset, sampleCount,
                                    out firstRowPop, out int firstWordsPerRow);
        var secondBits = EdgeRowBits(second, sideInset, sampleCount,
                                    out secondRowPop, out _);

        int bestOffset = -1;
        int bestOverlap = 0;
        int bestCoincident = 0;
        double confidence = 0d;
        // Offset is how far down the first image the second one starts; every candidate leaves at
        // least minOverlap shared rows.
        for (int offset = 0; offset <= first.Height - minOverlap; offset++)
        {
            int overlap = Math.Min(second.Height, first.Height - offset);
            int lo = margin;
            int hi = overlap - margin;
            // With both margins removed, a short overlap has no rows left to score.
            if (hi <= lo) continue;

            int shared = 0, firstRows = 0, secondRows = 0, compared = 0;
            for (int y = lo; y < hi; y += SampleStep)
            {
                // Both images share the same width, inset and sample count, so the first image's
                // word count fits the second as well.
                int ia = (offset + y) * firstWordsPerRow, ib = y * firstWordsPerRow;
                for (int w = 0; w < firstWordsPerRow; w++)
                    shared += System.Numerics.BitOperations.PopCount(firstBits[ia + w] & secondBits[ib + w]);
                firstRows += firstRowPop[offset + y];
                secondRows += secondRowPop[y];
                compared += sampleCount;
            }
            // Agreement corrected for chance: the number of coinciding edges
            // expected from unrelated rows is subtracted, so 1.0 means every
            // edge of the sparser side coincides and 0.0 means no better
            // than chance.
            double expected = compared == 0 ? 0d
                : (double)firstRows * secondRows / compared;
            double smaller = Math.Min(firstRows, secondRows);
            // When the sparser side has no more edges than chance predicts, the score is 0, which
            // also guards against dividing by zero.
            double score = smaller <= expected ? 0 : (shared - expected) / (smaller - expected);
            // Strictly greater, so on a tie the smallest offset wins.
            if (score > confidence)
            { confidence = score; bestOffset = offset; bestOverlap = overlap; bestCoincident = shared; }
        }

        // Checked in this order so the log names the first failed condition; a high confidence
        // built on few edges is still rejected.
        string? rejection =
            bestOffset < 0 ? "no candidate offset"
                : confidence < MinimumConfidence ? "confidence below threshold"
                : bestCoincident < MinimumIntersection ? "too few coincident edges"
                : null;
        if (rejection is not null)
        {
            attempt = new MergeAttempt(false, rejection,
                                       bestOffset, bestOverlap, bestCoincident, confidence);
            return null;
        }

        // The seam is an index inside the overlap; rows above it come from the first image and
        // rows from it down from the second.
        int seam = FindQuietSeam(firstRowPop, secondRowPop, bestOffset, bestOverlap);
        int seamRow = bestOffset + seam;
        // When the second image ends inside the first, the first's height alone decides.
        int height = Math.Max(first.Height, bestOffset + second.Height);
        var merged = new Bitmap(width, height,
            System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        try
        {
            // DrawImageUnscaled ignores a bitmap's own resolution; copying the
            // tag over keeps the composite's DIPs identical to the inputs'.
            if (first.HorizontalResolution > 0 && first.VerticalResolution > 0)
                merged.SetResolution(first.HorizontalResolution,
                                     first.VerticalResolution);
            using var g = System.Drawing.Graphics.FromImage(merged);
            // SourceCopy writes pixels straight through, so nothing is blended across the seam.
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            g.DrawImageUnscaled(first, 0, 0);
            // The second image's rows above the seam are dropped and the first image's rows stay
            // in their place.
            var src = new Rectangle(0, seam, width, second.Height - seam);
            var dst = new Rectangle(0, seamRow, width, src.Height);
            g.DrawImage(second, dst, src, System.Drawing.GraphicsUnit.Pixel);

            attempt = new MergeAttempt(true, "ok", bestOffset, bestOverlap, bestCoincident, confidence);
            return new VerticalMergeResult(merged, bestOverlap, bestOffset, seamRow, confidence);
        }
        catch
        {
            merged.Dispose();
            throw;
        }
    }

    // One bit per sampled column and row, set where the pixel is an edge,
    // plus the number of edges in each row.
    private static ulong[] EdgeRowBits(Bitmap image, int sideInset, int sampleCount,
                                       out int[] rowPop, out int wordsPerRow)
    {
        var luma = LumaField.From(image);
        int height = image.Height;
        wordsPerRow = (sampleCount + 63) / 64;
        var bits = new ulong[height * wordsPerRow];
        rowPop = new int[height];
        // The first and last rows get no edges because their vertical neighbours are missing; they
        // stay zero in both arrays.
        for (int y = 1; y < height - 1; y++)
        {
            int word = y * wordsPerRow;
            int rowPops = 0;
            for (int s = 0; s < sampleCount; s++)
            {
                // Must match the stride the scans iterate.
                int x = sideInset + s * SampleStep;
                // Central differences; a horizontal line of text raises dy and a vertical stroke
                // raises dx.
                int dx = Math.Abs(luma[x + 1, y] - luma[x - 1, y]);
                int dy = Math.Abs(luma[x, y + 1] - luma[x, y - 1]);
                if (dx + dy <= EdgeThreshold) continue;
                bits[word + (s >> 6)] |= 1UL << (s & 63);
                rowPops++;
            }
            rowPop[y] = rowPops;
        }
        return bits;
    }

    /// <summary>
    /// The quietest row of the overlap, searched near its middle: a seam
    /// placed on a row of text or a diagonal edge becomes a visibly doubled
    /// line where the pieces were never aligned.
    /// </summary>
    private static int FindQuietSeam(int[] firstRowPop, int[] secondRowPop,
                                     int offset, int overlap)
    {
        // The search stays between 1/5 and 4/5 of the overlap and at least 8 rows in, so the
        // seven-row window never leaves the arrays.
        int lo = Math.Max(8, overlap / 5), hi = Math.Min(overlap - 8, overlap * 4 / 5);
        // Begins at the middle, kept only when the search range is empty.
        int best = overlap / 2, bestCost = int.MaxValue;
        for (int s = lo; s <= hi; s++)
        {
            int cost = 0;
            // Seven rows are summed, so one quiet row inside a line of text does not win.
            for (int k = -3; k <= 3; k++)
                cost += firstRowPop[offset + s + k] + secondRowPop[s + k];
            // Strictly less replaces, so the earliest row wins among equal costs.
            if (cost >= bestCost) { continue; }
            bestCost = cost;
            best = s;
        }
        return best;
    }
}
