using System.Drawing;
using D4BuildGenerator.Ocr;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// Finds the tooltip region for gear readout from OCR <b>anchors</b> rather than bright-pixel geometry.
/// Item-property words (rarity, slot, item-power lines) carry a score bonus, so the cluster that
/// holds the real tooltip wins over other text. When nothing item-like scores, the whole frame is searched.
/// </summary>
public static class ItemRegionDetector
{
    private const int AnchorBonus = 1000;
    // Small fixed reach above the tooltip's header anchor: just enough for a two-line name above
    // the rarity row. Scales with the frame.
    private const double NameHeadroomFrac = 0.072;
    private const double PadTopFrac = 0.028;
    private const double HeaderLineGapFrac = 0.03;
    public const double TalismanSideReachDeepFrac = 0.08;
    public const double TopBandDepthFrac = 0.12;

    /// <summary>
    /// About a tenth of the frame height, truncated. This band is deeper than NameHeadroomFrac and
    /// only decides what TrimAboveHeader may drop.
    /// </summary>
    private static int NameBandAbove(int frameHeight) => (int)(frameHeight * 0.09999999999999999);

    public static DetectedRegion Detect(Size frame, IReadOnlyList<OcrWord> words)
    {
        // Words below 30 confidence, with no letter or digit, or with zero width never join
        // clusters or count as anchors.
        var usable = words.Where(w => w.Confidence >= 30f && w.Text.Any(char.IsLetterOrDigit) && w.Box.Width > 0).ToList();
        if (usable.Count == 0)
            return FullFrame(frame, "full-frame (no readable text)", usable);
        // Low-confidence words only bridge the vertical reach below.
        var low = words.Where(w => w.Confidence < 30f && w.Text.Any(char.IsLetterOrDigit) && w.Box.Width > 0).ToList();

        var clusters = WordClusters.Build(frame, usable);
        List<int>? best = null;
        var bestScore = 0;
        var bestAnchored = false;
        foreach (var cluster in clusters)
        {
            var (score, anchored) = Score(cluster, usable);
            // Strictly greater, so on equal scores the cluster WordClusters.Build returned first
            // is kept.
            if (score <= bestScore) continue;
            bestScore = score;
            best = cluster;
            bestAnchored = anchored;
        }
        // A cluster without item vocabulary must never displace the full-frame fallback.
        if (best is null || !bestAnchored)
            return FullFrame(frame, "full-frame (no item text found)", usable);

        var anchorX = AnchorCenterX(best, usable);

        // The rarity (or item-property) words fix where the tooltip is: members share the
        // anchor's column and must not start left of the anchor words by more than a small margin.
        var anchorIdx = best.Where(i => ItemVocab.IsRarity(usable[i].Text)
                                        || ItemVocab.IsPowerWord(usable[i].Text)
                                        || ItemVocab.IsItemWord(usable[i].Text)).ToList();
        if (anchorIdx.Count == 0)
            anchorIdx = best;
        var anchorRects = anchorIdx.Select(i => usable[i].Box);
        var anchorBounds = RectUtil.Union(anchorRects);

        // Column half-width: a 1920 px frame gives 211 px, and a 1280 px frame gives 140, which is
        // clamped up to 170.
        var maxDistX = Math.Clamp((int)(frame.Width * 0.11), 170, 300);
        // At 1920 px wide, a member may end at most 12 px and start at most 38 px left of the
        // anchors' left edge.
        var minRightX = anchorBounds.Left - Math.Max(12, (int)(frame.Width * 0.006));
        var minLeftX = anchorBounds.Left - Math.Max(24, (int)(frame.Width * 0.02));
        bool InColumn(Rectangle box)
            => Math.Abs(CenterX(box) - anchorX) <= maxDistX && box.Right >= minRightX && box.Left >= minLeftX;

        var members = new HashSet<int>(best.Where(i => InColumn(usable[i].Box)));
        // The limits relax step by step: first the edge limits go, then the column. This keeps
        // members non-empty before the union.
        if (members.Count == 0)
            members = new HashSet<int>(best.Where(i => Math.Abs(CenterX(usable[i].Box) - anchorX) <= maxDistX));
        if (members.Count == 0)
            members = new HashSet<int>(best);
        // Trimming comes before the union, so stray text above the name cannot stretch the top
        // edge.
        TrimAboveHeader(members, usable, frame.Height);
        var bounds = RectUtil.Union(members.Select(i => usable[i].Box));

        // Vertical reach: pull in words below the current span that sit in the anchor's column
        // and mostly overlap it horizontally. Low-confidence words only carry the reach further;
        // they are never added themselves.
        var vGap = (int)(frame.Height * 0.05);
        // Candidates lie below the span's top, sit in the anchor column and have at least half
        // their width over the span. They are sorted by top so the walk can stop at the first gap.
        var scan = usable
            .Select((w, i) => (w, i, named: true))
            .Concat(low.Select(w => (w, i: -1, named: false)))
            .Where(c => c.i < 0 || !members.Contains(c.i))
            .Where(c => CenterY(c.w.Box) > bounds.Top && InColumn(c.w.Box)
                        && HorizontalOverlap(c.w.Box, bounds) >= 0.5 * c.w.Box.Width)
            .OrderBy(c => c.w.Box.Top);
        var vReach = bounds.Bottom + vGap;
        foreach (var c in scan)
        {
            // Later candidates start lower still, so nothing after a gap wider than vGap is
            // joined. A 1080 px frame gives a 54 px vGap.
            if (c.w.Box.Top > vReach)
                break;
            vReach = Math.Max(vReach, c.w.Box.Bottom + vGap);
            if (!c.named)
                continue;
            bounds = Rectangle.Union(bounds, c.w.Box);
            members.Add(c.i);
        }

        // The item name sits above the header anchor: extend the top edge far enough to hold it.
        var headerTop = HeaderAnchorTop(members, usable);
        if (headerTop >= 0)
        {
            // At 1080 px tall the top rises to 77 px above the header anchor. It only ever moves
            // up.
            var minTop = headerTop - (int)(frame.Height * NameHeadroomFrac);
            if (minTop < bounds.Top)
                bounds = Rectangle.FromLTRB(bounds.Left, minTop, bounds.Right, bounds.Bottom);
        }
        var memberWords = members.OrderBy(i => i).Select(i => usable[i]).ToList();
        return new DetectedRegion(Pad(bounds, frame), $"ocr-cluster ({memberWords.Count} words)", memberWords);
    }

    /// <summary>
    /// Score is the word count, plus 1000 per rarity word, plus 40 per slot word, plus 1000 once
    /// for an Item/Power pair. Slot words never set Anchored, so a slot-only cluster still yields
    /// the full frame.
    /// </summary>
    private static (int Score, bool Anchored) Score(List<int> cluster, List<OcrWord> words)
    {
        var score = cluster.Count;
        var anchored = false;
        foreach (var i in cluster)
        {
            var text = words[i].Text;
            if (ItemVocab.IsRarity(text))
            {
                score += AnchorBonus;
                anchored = true;
            }
            if (ItemVocab.IsSlot(text))
                score += 40;
        }
        if (HasItemPowerPair(cluster, words))
        {
            score += AnchorBonus;
            anchored = true;
        }
        return (score, anchored);
    }

    // An "Item" word and a "Power" word on the same line.
    private static bool HasItemPowerPair(List<int> cluster, List<OcrWord> words)
    {
        var itemBoxes = cluster.Where(i => ItemVocab.IsItemWord(words[i].Text)).Select(i => words[i].Box).ToList();
        if (itemBoxes.Count == 0)
            return false;
        return cluster.Where(i => ItemVocab.IsPowerWord(words[i].Text))
            .Select(i => words[i].Box)
            .Any(p => itemBoxes.Any(it => Math.Abs(CenterY(it) - CenterY(p)) <= Math.Max(it.Height, p.Height)));
    }

    // Drops members that sit above the name band over the header anchor, separated from the
    // words below them by a clear line gap.
    private static void TrimAboveHeader(HashSet<int> members, List<OcrWord> words, int frameHeight)
    {
        var headerTop = HeaderAnchorTop(members, words);
        if (headerTop < 0)
            return;
        var nameBandTop = headerTop - NameBandAbove(frameHeight);
        var lineGap = (int)(frameHeight * HeaderLineGapFrac);
        var topSoFar = int.MaxValue;
        var cut = int.MinValue;
        // This walks bottom-up. The first word ending at or above the name band, with more than
        // lineGap clear below it, sets the cut. Every member ending at or above the cut is
        // dropped.
        foreach (var index in members.OrderByDescending(i => words[i].Box.Top))
        {
            var box = words[index].Box;
            if (topSoFar != int.MaxValue && box.Bottom <= nameBandTop && box.Bottom + lineGap < topSoFar)
            {
                cut = topSoFar;
                break;
            }
            topSoFar = Math.Min(topSoFar, box.Top);
        }
        if (cut > int.MinValue)
            members.RemoveWhere(i => words[i].Box.Bottom <= cut);
    }

    // Top of the rarity row (not below the item-power line), else of the item-power line; -1 when neither is present.
    private static int HeaderAnchorTop(HashSet<int> members, List<OcrWord> words)
    {
        var power = members.Where(i => ItemVocab.IsItemWord(words[i].Text) || ItemVocab.IsPowerWord(words[i].Text)).ToList();
        var powerTop = power.Count == 0 ? int.MaxValue : power.Min(i => words[i].Box.Top);
        // A rarity word below the item-power line is ignored, so it cannot lower the header.
        var rarity = members.Where(i => ItemVocab.IsRarity(words[i].Text) && words[i].Box.Top <= powerTop).ToList();
        var anchors = rarity.Count > 0 ? rarity : power;
        return anchors.Count == 0 ? -1 : anchors.Min(i => words[i].Box.Top);
    }

    private static double AnchorCenterX(List<int> cluster, List<OcrWord> words)
    {
        var anchors = cluster.Where(i => ItemVocab.IsRarity(words[i].Text)
                                         || ItemVocab.IsPowerWord(words[i].Text)
                                         || ItemVocab.IsItemWord(words[i].Text)).ToList();
        return (anchors.Count > 0 ? anchors : cluster).Average(i => CenterX(words[i].Box));
    }

    private static double CenterX(Rectangle r) => r.X + r.Width / 2.0;

    private static double CenterY(Rectangle r) => r.Y + r.Height / 2.0;

    private static double HorizontalOverlap(Rectangle a, Rectangle b)
    {
        var left = Math.Max(a.Left, b.Left);
        var right = Math.Min(a.Right, b.Right);
        return Math.Max(0, right - left);
    }

    /// <summary>
    /// At 1920×1080 this pads 30 px on each side, 30 px above and 21 px below, then clips to the
    /// frame.
    /// </summary>
    private static Rectangle Pad(Rectangle r, Size frame)
    {
        var padX = (int)(frame.Width * 0.016);
        var padTop = (int)(frame.Height * PadTopFrac);
        var padBottom = (int)(frame.Height * 0.02);
        return Rectangle.Intersect(
            new Rectangle(r.X - padX, r.Y - padTop, r.Width + 2 * padX, r.Height + padTop + padBottom),
            new Rectangle(Point.Empty, frame));
    }

    private static DetectedRegion FullFrame(Size frame, string method, List<OcrWord> words)
        => new(new Rectangle(Point.Empty, frame), method, words);
}
