using System.Drawing;

using D4BuildGenerator.Ocr;

namespace D4BuildGenerator.Recognition;

/// <summary>
///     Tunable parameters for the "anchored" region methods (<c>FindTooltip</c> / <c>FindCodexEntry</c>). They differ
///     only in the numbers and in the failure wording, so the body lives once.
/// </summary>
/// <param name="MinConfidence">Core confidence at which a word anchors the line it sits on.</param>
/// <param name="TopFrac">Search window top, as a fraction of the frame height below the hover point.</param>
/// <param name="BottomFrac">Search window bottom, as a fraction of the frame height below the hover point.</param>
/// <param name="DeadZoneFrac">
///     Frame-height distance kept out of the search on each side of the hover.
///     <c>0</c> keeps none out.
/// </param>
/// <param name="BandHalfWidthFrac">Search window half-width, as a fraction of the frame width either side of the hover.</param>
/// <param name="MinWords">Fewest sufficiently-confident words acceptable before falling back.</param>
/// <param name="MinWidthFrac">Smallest plausible box width.</param>
/// <param name="MinHeightFrac">Smallest plausible box height.</param>
/// <param name="MaxWidthFrac">Largest plausible box width.</param>
/// <param name="MaxHeightFrac">Largest plausible box height.</param>
/// <param name="PadXFrac">Horizontal padding around the union.</param>
/// <param name="PadYFrac">Vertical padding around the union.</param>
/// <param name="MethodName">Shown in the log when a box is found, e.g. <c>"tooltip"</c> or <c>"codex entry"</c>.</param>
/// <param name="NoTooltip">The fallback reason when no words cleared the bar, e.g. <c>"no tooltip"</c>.</param>
/// <param name="TooSmall">The fallback reason for a box that is too small.</param>
/// <param name="TooLarge">The fallback reason for a box that is too large.</param>
/// <param name="TopPadYFrac">
///     Top padding as a fraction of the frame height, for a box taller than
///     <paramref name="SingleLineMaxHeightFrac" />.
///     <c>null</c> pads every box by <paramref name="PadYFrac" />.
/// </param>
/// <param name="SingleLineMaxHeightFrac">
///     A box shorter than this frame fraction counts as a single line (the hovered name) even when its line
///     segmentation merged it with neighbours above or below, and pads by <paramref name="PadYFrac" /> only — the
///     generous <paramref name="TopPadYFrac" /> is reserved for genuinely tall boxes.
/// </param>
internal sealed record HoverRegionSettings(
    double MinConfidence,
    double TopFrac,
    double BottomFrac,
    double DeadZoneFrac,
    double BandHalfWidthFrac,
    int MinWords,
    double MinWidthFrac,
    double MinHeightFrac,
    double MaxWidthFrac,
    double MaxHeightFrac,
    double PadXFrac,
    double PadYFrac,
    string MethodName,
    string NoTooltip,
    string TooSmall,
    string TooLarge,
    double? TopPadYFrac = null,
    double SingleLineMaxHeightFrac = 0.042);

/// <summary>
///     The box holding a hovered item's details, anchored to the cursor. One body for the tooltip and the codex entry,
///     which differ only in numbers and failure wording; the full-frame fallback lives here once too.
/// </summary>
internal static class HoverAnchoredRegion
{
    public static DetectedRegion Detect(HoverRegionSettings s, Size frame, IReadOnlyList<OcrWord> words, Point hover)
    {
        // Words with no letter or digit, or with zero width, are noise and never count toward
        // anchoring, lines or the fallback's word list.
        var readable = words.Where(w => w.Text.Any(char.IsLetterOrDigit) && w.Box.Width > 0).ToList();
        if (readable.Count is 0)
        {
            return FullFrame(frame, "full-frame (no readable text)", readable);
        }

        var window = SearchWindow(s, frame, hover);
        var dead = (int)(frame.Height * s.DeadZoneFrac);

        // A word counts when its top-centre point lies in the window and its bottom does not pass
        // the window bottom. Contains excludes the right and bottom edges. With a dead zone, a
        // word must end above hover.Y - dead or start below hover.Y + dead, so nothing straddling
        // the cursor band is read.
        var inBand = readable.Where(w =>
                window.Contains(new Point(w.Box.X + (w.Box.Width / 2), w.Box.Y)) && w.Box.Bottom <= window.Bottom &&
                (dead is <= 0 || w.Box.Bottom <= hover.Y - dead || w.Box.Y >= hover.Y + dead)
            )
            .ToList();

        var confident = inBand.Where(w => w.Confidence >= s.MinConfidence).ToList();
        // Only confident words are counted here. A MinWords of 0 never falls back at this step.
        if (confident.Count < s.MinWords)
        {
            return FullFrame(frame, "full-frame (" + s.NoTooltip + ")", readable);
        }

        // A word below the bar is still kept when LineMates places it on a confident word's line,
        // so the union can reach past the confident words.
        var lines = inBand.Where(w => w.Confidence >= s.MinConfidence || LineMates.SitsOnAConfidentLine(w, confident))
            .ToList();
        var union = RectUtil.Union(lines.Select(w => w.Box));
        // The too-small check runs first, so a box that is narrow but very tall reports TooSmall.
        if (union.Width < frame.Width * s.MinWidthFrac || union.Height < frame.Height * s.MinHeightFrac)
        {
            return FullFrame(frame, "full-frame (" + s.TooSmall + ")", readable);
        }

        if (union.Width > frame.Width * s.MaxWidthFrac || union.Height > frame.Height * s.MaxHeightFrac)
        {
            return FullFrame(frame, "full-frame (" + s.TooLarge + ")", readable);
        }

        return new DetectedRegion(
            Pad(s, union, frame),
            $"{s.MethodName} ({lines.Count} words)",
            lines
        );
    }

    /// <summary>
    ///     The search window the detector reads, published so the debug view shows where it looked.
    /// </summary>
    public static Rectangle WindowFor(HoverRegionSettings s, Size frame, Point hover) =>
        SearchWindow(s, frame, hover);

    /// <summary>
    /// The window is not clipped to the frame. For example, a 1920-wide frame with
    /// BandHalfWidthFrac 0.2 gives half 384 and a width of 768. A negative TopFrac puts the top
    /// above the hover. The int casts truncate toward zero.
    /// </summary>
    private static Rectangle SearchWindow(HoverRegionSettings s, Size frame, Point hover)
    {
        var half = (int)(frame.Width * s.BandHalfWidthFrac);
        var top = hover.Y + (int)(frame.Height * s.TopFrac);
        var bottom = hover.Y + (int)(frame.Height * s.BottomFrac);

        return new Rectangle(hover.X - half, top, 2 * half, bottom - top);
    }

    private static Rectangle Pad(HoverRegionSettings s, Rectangle r, Size frame)
    {
        var padX = (int)(frame.Width * s.PadXFrac);
        var padY = (int)(frame.Height * s.PadYFrac);

        // Only a genuinely tall box (several stacked lines beside the item art) takes the generous top pad; a
        // single item's box merges with neighbours above or below after line segmentation.
        var tall = r.Height > frame.Height * s.SingleLineMaxHeightFrac;
        // The wider top pad needs both a TopPadYFrac value and a tall box. Otherwise the top uses
        // padY, like the bottom.
        var topPadY = s.TopPadYFrac is { } topFrac && tall
            ? (int)(frame.Height * topFrac)
            : padY;

        // Padding near an edge is cut back to the frame, so the result never reaches outside it.
        return Rectangle.Intersect(
            Rectangle.FromLTRB(r.Left - padX, r.Top - topPadY, r.Right + padX, r.Bottom + padY),
            new Rectangle(Point.Empty, frame)
        );
    }

    /// <summary>
    /// Fallbacks carry every readable word, not only those in the window.
    /// </summary>
    private static DetectedRegion FullFrame(Size frame, string method, List<OcrWord> words) =>
        new(new Rectangle(Point.Empty, frame), method, words);
}
