/*
 * Tightens a tooltip rectangle found on a screen frame to its drawn border, working on a grayscale
 * luma field. Each side is searched on its own. Left and right scan columns from just inside the
 * content outward for a median luma step. The top first looks for a bright frame stroke with an
 * inner seam in per-row medians, and the bottom for a bright stroke under a dark groove; either
 * falls back to the strongest row step. Unfound sides keep the input bounds, the result is widened
 * to cover the content, and it is clipped to the frame. LumaField turns a Bitmap into bytes once,
 * so every probe is an array read.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace D4BuildGenerator.Recognition;

public static class TooltipBorderRefiner
{
    /// <summary>
    /// Minimum median step, or rise of a stroke row over its background, that counts as an edge.
    /// </summary>
    private const int MinContrast = 30;
    /// <summary>
    /// Luma is sampled this many pixels on each side of a candidate, and the step is inward minus
    /// outward. Scans stay this far from the image edges so probes never leave the frame.
    /// </summary>
    private const int Probe = 2;

    // Outer-frame strokes are obviously gold against dark gameplay. Detecting them from
    // bright-row onsets keeps the edge far from tooltip content, then a multi-pixel step
    // chooses the inner edge within that local neighbourhood only.
    private const int StrokeBright = 110;
    /// <summary>
    /// The bottom stroke is found on a lower brightness than the top one.
    /// </summary>
    private const int BottomStrokeBright = 95;
    /// <summary>
    /// Rows above a top-stroke candidate that are searched for its darkest background.
    /// </summary>
    private const int SeamProbe = 4;
    /// <summary>
    /// The row just above a bottom stroke must be at most this bright to accept it.
    /// </summary>
    private const int BottomGrooveDark = 45;
    // A frame corner's two strokes each run at least this far from it.
    private const int CornerArm = 40;

    // Treat dark pixels between two nearly identical bright stroke rows as transparent
    // parchment in tooltips/notes framed by strong textured borders. The real frame then
    // includes its inner seam. Keep the groove budget bounded so a single thick underline
    // cannot be mistaken for a full tooltip border.
    private const int StrokeDrop = 25;
    /// <summary>
    /// Minimum run of rows a stroke must span; thinner runs are skipped.
    /// </summary>
    private const int MinStrokeThickness = 3;
    private const int MaxStrokeThickness = 14;
    /// <summary>
    /// The top stroke may be thicker than the bottom one, which MaxStrokeThickness caps at 14 rows.
    /// </summary>
    private const int MaxTopStrokeThickness = 42;
    /// <summary>
    /// Rows past a top stroke searched for the dark seam and the inner stroke after it.
    /// </summary>
    private const int GrooveBudget = 10;
    /// <summary>
    /// Example: a 1080-row frame gives 27, clamped up to 32 rows above the bounds' top.
    /// </summary>
    private static int TopStrokeRecovery(int frameHeight) =>
        Math.Clamp((int)(frameHeight * 0.025), 32, 48);
    /// <summary>
    /// Example: a 1080-row frame gives 21, clamped up to 24 rows past the content's top.
    /// </summary>
    private static int TopStrokeSearchPastContent(int frameHeight) =>
        Math.Clamp((int)(frameHeight * 0.02), 24, 32);
    /// <summary>
    /// Example: a 1920-wide frame gives 11, clamped up to 14.
    /// </summary>
    private static int SideOcrOverlapBudget(int frameWidth) =>
        Math.Clamp((int)(frameWidth * 0.006), MaxStrokeThickness, 20);

    /// <summary>
    /// Converts the bitmap once, so every later probe reads bytes.
    /// </summary>
    public static Rectangle Refine(Bitmap frame, Rectangle bounds, Rectangle content)
        => Refine(LumaField.From(frame), frame.Width, frame.Height, bounds, content);

    /// <summary>
    /// Default reaches for ordinary tooltips, with no cap on how far the bottom edge may sit below
    /// the content.
    /// </summary>
    internal static Rectangle Refine(ILumaField g, int frameW, int frameH, Rectangle bounds, Rectangle content)
        => Refine(g, frameW, frameH, bounds, content, margin: 0.065, maxContentGap: false, span: 0.06);

    /// <summary>
    /// The result never shrinks inside the recognised content, apart from the side overlap budget,
    /// and it is clipped to the frame.
    /// </summary>
    /// <param name="margin">The wide side search's reach, as a fraction of the frame width.</param>
    /// <param name="maxContentGap">Keeps the bottom edge within <paramref name="span"/> of the frame
    /// height below the content's bottom.</param>
    /// <param name="span">The top search's reach above the bounds, as a fraction of the frame height.</param>
    internal static Rectangle Refine(ILumaField g, int frameW, int frameH, Rectangle bounds, Rectangle content,
        double margin, bool maxContentGap, double span)
    {
        // Example: a 1920-wide frame gives 124 pixels beyond each side of the bounds for the wide
        // search.
        var sideMargin = Math.Clamp((int)(frameW * margin), 80, 180);
        var topReach = Math.Max(64, (int)(frameH * span));
        // With the cap, the bottom can sit at most span times the frame height below the content's
        // bottom.
        var bottomLimit = maxContentGap ? content.Bottom + (int)(frameH * span) : int.MaxValue;
        // Example: a 300-pixel-wide box gives a near margin of 27; 100 would clamp up to 16.
        var nearMargin = Math.Clamp((int)(bounds.Width * 0.09), 16, 44);
        // The fallback bottom step search starts only a few pixels below the bounds; a 1080-row
        // frame gives 6, raised to 8.
        var bottomReach = Math.Max(8, (int)(frameH * 0.006));
        // How far below the bounds the bottom stroke may be found; a 1080-row frame gives 102,
        // raised to 120.
        var searchTopReach = Math.Max(120, (int)(frameH * 0.095));
        // Side columns are measured only over the band between 30% and 85% of the bounds' height,
        // and rows only over the middle half of its width, so the samples stay away from corners
        // and the other edges.
        var ySpanTop = bounds.Top + (int)(bounds.Height * 0.30);
        var ySpanBot = bounds.Bottom - (int)(bounds.Height * 0.15);
        var xSpanLeft = bounds.Left + (int)(bounds.Width * 0.25);
        var xSpanRight = bounds.Right - (int)(bounds.Width * 0.25);
        // The budget is also capped at just under half the content width, so the two inner limits
        // cannot cross; content 21 wide allows 10.
        var overlapBudget = Math.Min(SideOcrOverlapBudget(frameW),
            Math.Max(0, (content.Width - 1) / 2));
        var leftInnerLimit = Math.Min(frameW, content.Left + overlapBudget);
        var rightInnerLimit = Math.Max(0, content.Right - overlapBudget);
        // The near search runs first, then the wide one, then the original edge is kept.
        var left = SnapSide(g, frameW, frameH, bounds.Left - nearMargin, leftInnerLimit, ySpanTop, ySpanBot, sign: 1) ??
                   SnapSide(g, frameW, frameH, bounds.Left - sideMargin, leftInnerLimit, ySpanTop, ySpanBot, sign: 1) ?? bounds.Left;
        var right = SnapSide(g, frameW, frameH, bounds.Right + nearMargin, rightInnerLimit, ySpanTop, ySpanBot, sign: -1) ??
                    SnapSide(g, frameW, frameH, bounds.Right + sideMargin, rightInnerLimit, ySpanTop, ySpanBot, sign: -1) ?? bounds.Right;
        // Top and bottom stroke searches share one row-median cache.
        var rows = new RowMedians(g, xSpanLeft, xSpanRight, frameW, frameH);
        int top;
        int innerTop;
        if (SnapTopFrameStroke(
                rows,
                frameH,
                bounds.Top - TopStrokeRecovery(frameH),
                content.Top + TopStrokeSearchPastContent(frameH))
            is { } strokeTop)
        {
            // innerTop takes the same value, so the stroke seam is used as it stands, even when it
            // lies past the content's top within the search reach.
            top = innerTop = strokeTop;
        }
        else
        {
            top = SnapStrongestStep(
                      g,
                      frameW,
                      frameH,
                      bounds.Top - topReach,
                      content.Top,
                      xSpanLeft,
                      xSpanRight,
                      sign: 1)
                  ?? bounds.Top;
            // With no stroke, the content's top bounds the result, so a step found inside the
            // content cannot cut it.
            innerTop = content.Top;
        }
        // The stroke search runs downward from the content's bottom; the fallback step search runs
        // upward from just below the bounds to the content's bottom.
        var bottom = SnapBottomFrameStroke(rows, frameH, content.Bottom, Math.Min(bounds.Bottom + searchTopReach, bottomLimit))
                     ?? SnapStrongestStep(
                         g,
                         frameW,
                         frameH,
                         Math.Min(bounds.Bottom + bottomReach, bottomLimit),
                         content.Bottom,
                         xSpanLeft,
                         xSpanRight,
                         sign: -1)
                     ?? bounds.Bottom;
        // Left and right may cut into the content only by overlapBudget, top and bottom not at
        // all, before clipping to the frame.
        return Rectangle.Intersect(Rectangle.FromLTRB(Math.Min(left, content.Left + overlapBudget),
            Math.Min(top, innerTop), Math.Max(right, content.Right - overlapBudget),
            Math.Max(bottom, content.Bottom)), new Rectangle(0, 0, frameW, frameH));
    }

    /// <summary>
    /// Corner first: the frame's top-left and bottom-right corners, found near the bounds' own, give
    /// the crop. Without both, the general refinement with the talisman reaches.
    /// </summary>
    internal static Rectangle RefineTalisman(ILumaField g, int frameW, int frameH, Rectangle bounds, Rectangle content)
    {
        // Both reaches are fractions of the frame size taken from ItemRegionDetector.
        var reachX = (int)(frameW * ItemRegionDetector.TalismanSideReachDeepFrac);
        var reachY = (int)(frameH * ItemRegionDetector.TopBandDepthFrac);
        var topLeft = FindCorner(g, frameW, frameH, new Point(bounds.Left, bounds.Top), reachX, reachY, sign: 1);
        var bottomRight = FindCorner(g, frameW, frameH, new Point(bounds.Right - 1, bounds.Bottom - 1), reachX, reachY, sign: -1);
        if (topLeft is not { } tl || bottomRight is not { } br)
        {
            return Refine(g, frameW, frameH, bounds, content,
                margin: ItemRegionDetector.TalismanSideReachDeepFrac, maxContentGap: true,
                span: ItemRegionDetector.TopBandDepthFrac);
        }

        // Corners are inclusive pixel coordinates, so one is added to reach FromLTRB's exclusive
        // right and bottom.
        return Rectangle.Intersect(Rectangle.FromLTRB(Math.Min(tl.X, content.Left), Math.Min(tl.Y, content.Top),
            Math.Max(br.X + 1, content.Right), Math.Max(br.Y + 1, content.Bottom)), new Rectangle(0, 0, frameW, frameH));
    }

    /// <summary>
    /// The frame corner nearest <paramref name="near"/>: a bright stroke running inward along the
    /// row meets one running inward along the column (sign 1: right and down from a top-left
    /// corner; -1: left and up from a bottom-right one). The corner found is walked outward to the
    /// stroke's outer edge.
    /// </summary>
    private static Point? FindCorner(ILumaField g, int fw, int fh, Point near, int reachX, int reachY, int sign)
    {
        // A pixel is a corner when each of the CornerArm pixels along its row and along its
        // column, inward from it, is at least StrokeBright; any pixel past the frame fails.
        bool IsCorner(int x, int y)
        {
            for (var i = 0; i < CornerArm; i++)
            {
                int xi = x + sign * i, yi = y + sign * i;
                if (xi < 0 || xi >= fw || yi < 0 || yi >= fh || g[xi, y] < StrokeBright || g[x, yi] < StrokeBright)
                {
                    return false;
                }
            }
            return true;
        }

        Point? best = null;
        var bestDistance = int.MaxValue;
        // Candidates are ranked by Manhattan distance from the bounds' corner. The distance test
        // runs first, so farther pixels skip the 80-sample corner check, and ties keep the
        // earliest pixel in scan order.
        for (var y = Math.Max(0, near.Y - reachY); y <= Math.Min(fh - 1, near.Y + reachY); y++)
        {
            for (var x = Math.Max(0, near.X - reachX); x <= Math.Min(fw - 1, near.X + reachX); x++)
            {
                var distance = Math.Abs(x - near.X) + Math.Abs(y - near.Y);
                if (distance < bestDistance && IsCorner(x, y))
                {
                    best = new Point(x, y);
                    bestDistance = distance;
                }
            }
        }

        if (best is not { } corner)
        {
            return null;
        }

        while (IsCorner(corner.X - sign, corner.Y)) corner.X -= sign;
        while (IsCorner(corner.X, corner.Y - sign)) corner.Y -= sign;
        // The two loops before this walk outward one pixel at a time while the pixel still passes
        // IsCorner, so the returned point is the stroke's outer edge.
        return corner;
    }

    private static int? SnapSide(ILumaField g, int fw, int fh, int outer, int inner, int ySpanTop, int ySpanBot,
        int sign)
    {
        var ys = Math.Clamp(ySpanTop, 0, fh - 1);
        var ye = Math.Clamp(ySpanBot, 1, fh);
        var rowCount = ye - ys;
        // Fewer than 8 rows gives too few samples for a median, so the side is left to the
        // caller's fallback.
        if (rowCount < 8)
        {
            return null;
        }

        // One scratch buffer is reused for every column; more than 4096 rows go on the heap.
        Span<int> diffs = rowCount <= 4096 ? stackalloc int[rowCount] : new int[rowCount];
        // Example: 400 rows give wings of 50, so sideCore is the weaker of the median steps over
        // the first and last 50 rows of the band.
        var wing = Math.Max(8, rowCount / 8);
        var usableStart = Math.Min(ye, ys + wing);
        var usableEnd = Math.Max(ys, ye - wing);
        // Row-only decorative dividers can form a strong bright stroke, but no
        // gameplay-row core contrast. A genuine tooltip right stroke keeps a moderate
        // decisive step even on weak-contrast/distant frames, while a divider that
        // merely reaches a high sampled score cannot continue into an unbroken
        // bright stroke.
        var sideCoreThreshold = 22;
        var strokeStart = -1;
        var divider = -1;
        var frameEdge = -1;
        // Columns run from just inside the inner limit toward the outer one, so the innermost
        // qualifying edge is met first.
        foreach (var x in InnerToOuter(inner - sign * Probe, outer, sign, Probe, fw))
        {
            var core = ColumnScore(g, x, ys, ye, sign, diffs);
            var sideCore = Math.Min(ColumnScore(g, x, ys, usableStart, sign, diffs[..(usableStart - ys)]),
                ColumnScore(g, x, usableEnd, ye, sign, diffs[..(ye - usableEnd)]));
            // A column with neither contrast ends the current run of edge columns.
            if (core < MinContrast && sideCore < sideCoreThreshold)
            {
                strokeStart = -1;
            }
            else
            {
                // strokeStart is the innermost column of the current run; divider is the first
                // contrasting column seen at all.
                strokeStart = strokeStart < 0 ? x : strokeStart;
                divider = divider < 0 ? x : divider;
                // A step at both ends of the band means the column is part of a stroke; the run's
                // innermost column is taken.
                if (sideCore >= sideCoreThreshold)
                {
                    frameEdge = strokeStart;
                    break;
                }
            }
        }

        // Without such a column, the innermost column with core contrast is used.
        frameEdge = frameEdge < 0 ? divider : frameEdge;
        if (frameEdge < 0)
        {
            return null;
        }

        // The column one step outward is used instead when its own median step is below 15 and its
        // probes stay inside the frame.
        var seam = frameEdge - sign;
        return seam >= Probe && seam <= fw - 1 - Probe && ColumnScore(g, seam, ys, ye, sign, diffs) < 15
            ? seam
            : frameEdge;
    }

    private static int? SnapTopFrameStroke(RowMedians rows, int fh, int outer, int inner)
    {
        if (!rows.IsUsable)
        {
            return null;
        }

        var start = Math.Clamp(outer, 0, fh - 1);
        // The window spans at least 60 rows, or 6% of the frame height, past its start.
        var end = Math.Clamp(Math.Max(inner, start + Math.Max(60, (int)(fh * 0.06))), 1, fh);
        for (var y = start; y < end; y++)
        {
            var luma = rows[y];
            // Row 0 is skipped because it has no background rows above it.
            if (luma < StrokeBright || y == 0)
            {
                continue;
            }

            var background = int.MaxValue;
            // The background is the darkest of the up to SeamProbe rows above.
            for (var yy = Math.Max(0, y - SeamProbe); yy < y; yy++)
            {
                if (rows[yy] < background)
                {
                    background = rows[yy];
                }
            }

            if (luma - background < MinContrast)
            {
                continue;
            }

            var topEnd = Math.Min(end, y + MaxTopStrokeThickness);
            // At least MinStrokeThickness rows from y must each reach StrokeBright.
            var topRise = AdvanceWhile(rows, y, topEnd, StrokeBright);
            if (topRise - y < MinStrokeThickness)
            {
                continue;
            }

            // The stroke continues while rows stay within StrokeDrop of its first row; a first row
            // of 150 keeps rows of 125 or more. The stroke must end before the window does.
            var strokeBottom = AdvanceWhile(rows, y + 1, topEnd, luma - StrokeDrop);
            if (strokeBottom - y < MinStrokeThickness || strokeBottom >= end)
            {
                continue;
            }

            var grooveEnd = Math.Min(end, strokeBottom + GrooveBudget);
            var bestSeam = strokeBottom;
            var bestLuma = rows[strokeBottom];
            // The darkest row within GrooveBudget after the stroke is the seam; ties keep the
            // earlier row.
            for (var yy = strokeBottom + 1; yy < grooveEnd; yy++)
            {
                if (rows[yy] < bestLuma)
                {
                    bestSeam = yy;
                    bestLuma = rows[yy];
                }
            }

            var innerStroke = false;
            for (var yy = bestSeam + 1; yy < grooveEnd && !innerStroke; yy++)
            {
                // The seam is accepted only if some row after it, still in the groove budget, is
                // at least MinContrast brighter.
                innerStroke = rows[yy] - bestLuma >= MinContrast;
            }

            if (innerStroke)
            {
                return bestSeam;
            }
        }
        return null;
    }

    private static int? SnapBottomFrameStroke(RowMedians rows, int fh, int searchTop, int searchBot)
    {
        if (!rows.IsUsable)
        {
            return null;
        }

        var start = Math.Clamp(searchTop, 0, fh - 1);
        var end = Math.Clamp(searchBot, 1, fh);
        for (var y = start; y < end; y++)
        {
            if (rows[y] < BottomStrokeBright)
            {
                continue;
            }

            var strokeEnd = Math.Min(end, y + MaxStrokeThickness);
            var bottom = y;
            var hi = rows[y];
            // The stroke extends downward, at most MaxStrokeThickness rows, while each row stays
            // within StrokeDrop of the brightest row so far.
            while (bottom + 1 < strokeEnd && rows[bottom + 1] >= hi - StrokeDrop)
            {
                hi = Math.Max(hi, rows[++bottom]);
            }

            // Its top moves upward while rows stay at least half that peak, no further than the
            // search start or MaxStrokeThickness rows.
            var top = RetreatWhile(rows, y, Math.Max(start, y - MaxStrokeThickness), hi / 2);
            // A rejected candidate jumps past the rows just examined, since the loop's increment
            // follows.
            if (top == 0 || rows[top - 1] > BottomGrooveDark || bottom - top < MinStrokeThickness)
            {
                y = bottom;
                continue;
            }
            // The stroke's top row becomes the bottom edge.
            return top;
        }
        return null;
    }

    private static int? SnapStrongestStep(ILumaField g, int fw, int fh, int outer, int inner, int xSpanLeft,
        int xSpanRight, int sign)
    {
        var xl = Math.Clamp(xSpanLeft, 0, fw - 1);
        var xr = Math.Clamp(xSpanRight, 1, fw);
        // Fewer than 8 columns gives too few samples, so no step is reported.
        if (xr - xl < 8)
        {
            return null;
        }

        var bestTarget = -1;
        // Starting at 29 means only a median step of at least MinContrast wins; ties keep the
        // outermost row, since rows run outer to inner.
        var bestScore = 29;
        Span<int> diffs = xr - xl <= 4096 ? stackalloc int[xr - xl] : new int[xr - xl];
        foreach (var target in OuterToInner(outer, inner - sign * Probe, sign, Probe, fh))
        {
            var n = 0;
            for (var x = xl; x < xr; x++)
            {
                // For the top edge the step is the row Probe below minus the row Probe above; the
                // bottom edge mirrors this.
                var after = sign > 0 ? g[x, target + Probe] : g[x, target - Probe];
                var before = sign > 0 ? g[x, target - Probe] : g[x, target + Probe];
                diffs[n++] = after - before;
            }

            var score = Median(diffs);
            if (score > bestScore)
            {
                bestScore = score;
                bestTarget = target;
            }
        }

        // The result is moved Probe rows outward from the step's centre; a top step centred on row
        // 200 gives 198.
        return bestTarget < 0 ? null : sign > 0 ? bestTarget - Probe : bestTarget + Probe;
    }

    /// <summary>
    /// The span passed must be exactly ye - ys long, because Median sorts and reads the whole span.
    /// </summary>
    private static int ColumnScore(ILumaField g, int x, int ys, int ye, int sign, Span<int> diffs)
    {
        var n = 0;
        for (var y = ys; y < ye; y++)
        {
            var after = sign > 0 ? g[x + Probe, y] : g[x - Probe, y];
            var before = sign > 0 ? g[x - Probe, y] : g[x + Probe, y];
            diffs[n++] = after - before;
        }

        return Median(diffs);
    }

    /// <summary>
    /// Caches the median luma of each row over a fixed column range, computed on first read; rows
    /// must lie in 0..fh-1.
    /// </summary>
    private sealed class RowMedians(ILumaField g, int xLeft, int xRight, int fw, int fh)
    {
        /// <summary>
        /// -1 marks a row not yet computed; luma medians are 0..255, so the marker cannot clash
        /// with a real value.
        /// </summary>
        private readonly int[] _cache = Fill(new int[fh]);
        private readonly int _xs = Math.Clamp(xLeft, 0, fw - 1);
        private readonly int _xe = Math.Clamp(xRight, 1, fw);
        /// <summary>
        /// A range under 8 columns makes both stroke searches give up.
        /// </summary>
        public bool IsUsable => _xe - _xs >= 8;

        public int this[int y] => _cache[y] < 0 ? _cache[y] = RowMedian(y) : _cache[y];

        private static int[] Fill(int[] cache)
        {
            Array.Fill(cache, -1);
            return cache;
        }

        private int RowMedian(int y)
        {
            var span = _xe - _xs;
            Span<int> values = span <= 4096 ? stackalloc int[span] : new int[span];
            var n = 0;
            for (var x = _xs; x < _xe; x++)
            {
                values[n++] = g[x, y];
            }
            return Median(values);
        }
    }

    /// <summary>Farthest point in a monotone detected-stroke run.</summary>
    private static int AdvanceWhile(RowMedians rows, int start, int limit, int minLuma)
    {
        // Returns the first row that fails, or the limit; bright rows 100 to 104 from start 100
        // give 105.
        var y = start;
        while (y < limit && rows[y] >= minLuma)
        {
            y++;
        }

        return y;
    }

    /// <summary>Earliest point in a monotone detected-stroke run.</summary>
    private static int RetreatWhile(RowMedians rows, int start, int floor, int minLuma)
    {
        // Returns the highest row index that still passes, or start itself when the row above it
        // fails.
        var y = start;
        while (y - 1 >= floor && rows[y - 1] >= minLuma)
        {
            y--;
        }

        return y;
    }

    private static IEnumerable<int> OuterToInner(int outer, int inner, int sign, int probe, int size)
    {
        if (sign > 0)
        {
            // Positions are clamped so position plus or minus probe stays inside 0..size-1; an
            // empty range yields nothing.
            for (var p = Math.Max(outer, probe); p <= Math.Min(inner, size - 1 - probe); p++)
            {
                yield return p;
            }
        }
        else
        {
            for (var p = Math.Min(outer, size - 1 - probe); p >= Math.Max(inner, probe); p--)
            {
                yield return p;
            }
        }
    }

    private static IEnumerable<int> InnerToOuter(int inner, int outer, int sign, int probe, int size)
    {
        if (sign > 0)
        {
            // Same clamping, walked the other way: from the inner position toward the outer one.
            for (var p = Math.Min(inner, size - 1 - probe); p >= Math.Max(outer, probe); p--)
            {
                yield return p;
            }
        }
        else
        {
            for (var p = Math.Max(inner, probe); p <= Math.Min(outer, size - 1 - probe); p++)
            {
                yield return p;
            }
        }
    }

    /// <summary>Median of a small probe (span is reused as scratch).</summary>
    private static int Median(Span<int> values)
    {
        // Sorting is in place, so the caller's span order is lost; even lengths take the upper
        // middle, so [1,5,9,12] gives 9.
        values.Sort();
        return values[values.Length / 2];
    }
}

/// <summary>
/// Primitive-array luma indexer: skips the per-sample <see cref="Bitmap.GetPixel"/> Color
/// allocation, the dominant cost of refinement.
/// </summary>
internal sealed class LumaField(byte[] lum, int w) : ILumaField
{
    /// <summary>
    /// Row-major lookup with one byte per pixel, matching the layout From builds.
    /// </summary>
    public int this[int x, int y] => lum[y * w + x];

    public static unsafe LumaField From(Bitmap bmp)
    {
        var w = bmp.Width;
        var h = bmp.Height;
        var lum = new byte[w * h];
        var bounds = new Rectangle(0, 0, w, h);
        var data = bmp.LockBits(bounds, ImageLockMode.ReadOnly, bmp.PixelFormat);
        try
        {
            // Formats with fewer than 24 bits per pixel are rejected, since each pixel needs three
            // colour bytes.
            var bytesPerPixel = Image.GetPixelFormatSize(bmp.PixelFormat) / 8;
            if (bytesPerPixel < 3)
            {
                throw new NotSupportedException($"Unsupported pixel format {bmp.PixelFormat}.");
            }

            var scan0 = (byte*)data.Scan0;
            for (var y = 0; y < h; y++)
            {
                var rowPtr = scan0 + y * data.Stride;
                var row = y * w;
                for (var x = 0; x < w; x++)
                {
                    // Byte order B,G,R.
                    var p = rowPtr + x * bytesPerPixel;
                    // Integer Rec. 601 luma weights per thousand; pure white stays 255 and pure
                    // red gives 76.
                    lum[row + x] = (byte)((p[2] * 299 + p[1] * 587 + p[0] * 114) / 1000);
                }
            }
        }
        finally
        {
            // The bits are unlocked even when the format check throws.
            bmp.UnlockBits(data);
        }

        return new LumaField(lum, w);
    }
}
