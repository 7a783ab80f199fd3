using System.Drawing;
using D4BuildGenerator.Ocr;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// Narrows a full-monitor tooltip scan to the tooltip <i>block</i>: the words that read as one
/// tooltip (title + rarity + item class + slots + power), as their axis-aligned union — plus a
/// name-height headroom on top so a wrapped tall title survives the crop. That crop
/// then drives one focused OCR pass instead of OCR-ing the whole monitor.
///
/// Why location-relative rather than colour-specific: Diablo 4 tints rarity names per rarity (Unique
/// gold / Legendary orange / Rare yellow / Common white), so nameplate colour can't pin the tooltip
/// across rarities. Tooltip text is all close together with unrelated UI far away, so adjacency grouping
/// on the already-built word boxes is colour-independent.
/// </summary>
public static class ItemRegionDetector
{
    /// <summary>Dominant-cluster bias for a cluster holding ≥1 rarity name — whichever cluster wins on
    /// combined inventory + tooltip evidence, its rarity word is the item under the cursor (far beyond
    /// any stat-count difference).</summary>
    private const int AnchorBonus = 1000;

    /// <summary>Name-height headroom above the header anchor, as a fraction of frame height, so a long
    /// title that wraps onto a second line above the rarity line is kept in the crop.</summary>
    private const double NameHeadroomFrac = 0.072;

    /// <summary>Fraction of frame height kept above a clustered block's top, so an uppercase title's
    /// cap/ascender glyphs (which sit above the lowercase-anchored cut) aren't clipped.</summary>
    private const double PadTopFrac = 0.028;

    /// <summary>A header line this close (fraction of frame height) above the nearest body line shares
    /// its block; one further above begins another item.</summary>
    private const double HeaderLineGapFrac = 0.030;

    /// <summary>Height, as a fraction of frame height (about 10%), of the band directly above the header
    /// anchor within which words are never trimmed.</summary>
    private static int NameBandAbove(int frameHeight) => (int)(frameHeight * 0.09999999999999999);

    /// <summary>
    /// Returns the whole frame when nothing readable or no anchored cluster is found; otherwise a
    /// padded crop that never extends past the frame.
    /// </summary>
    public static DetectedRegion Detect(Size frame, IReadOnlyList<OcrWord> words)
    {
        // Item words are the confident ones — the tooltip body the OCR actually read. Low-confidence
        // scatter (dim 3D world text behind the panel) is kept apart and excluded from anchoring.
        var usable = words
            .Where(w => w.Confidence >= 30f && w.Text.Any(char.IsLetterOrDigit) && w.Box.Width > 0)
            .ToList();
        if (usable.Count == 0) return FullFrame(frame, "full-frame (no readable text)", usable);

        // Weak words (Confidence < 30) contribute nothing to anchoring, but they can still extend the
        // downward chain of lines below.
        var weak = words
            .Where(w => w.Confidence < 30f && w.Text.Any(char.IsLetterOrDigit) && w.Box.Width > 0)
            .ToList();

        // Group the confident words into spatial clusters (adjacency on inflated boxes), then score each
        // cluster as an item-tooltip *candidate* and keep the best. Scoring — not "first cluster we find"
        // — is what disambiguates two clusters that both read as item-shaped: the item panel on its
        // hovered tile vs. the adjacent inventory-inspect card for the item already in that slot.
        var clusters = Cluster(frame, usable);
        List<int>? chosen = null;
        // Every cluster scores at least its word count (1 or more), so the first cluster always
        // beats 0; strict > keeps the earlier cluster on a tie.
        var bestScore = 0;
        var bestAnchored = false;
        foreach (var cluster in clusters)
        {
            var (score, anchored) = Score(cluster, usable);
            if (score > bestScore) { bestScore = score; chosen = cluster; bestAnchored = anchored; }
        }
        // An anchored cluster scores at least 1001, so it wins unless an unanchored one outscores
        // it on slot words alone; then the whole frame is used.
        if (chosen is null || !bestAnchored) return FullFrame(frame, "full-frame (no item text found)", usable);

        // Anchor on an item-own word (Rarity/Power/Item) — not Slot — so a hidden-slot tooltip without a
        // location line still anchors.
        var anchorX = AnchorCenterX(chosen, usable);
        var titleWords = chosen.Where(i => ItemVocab.IsRarity(usable[i].Text) || ItemVocab.IsPowerWord(usable[i].Text) || ItemVocab.IsItemWord(usable[i].Text))
            .Select(i => usable[i].Box).ToList();
        if (titleWords.Count == 0) titleWords = chosen.Select(i => usable[i].Box).ToList();
        var titleBox = RectUtil.Union(titleWords);

        // startSet: words near the hover anchor horizontally, whose right edge reaches the title and whose
        // left edge stays within a small allowance left of it.
        var maxDistX = Math.Clamp((int)(frame.Width * 0.11), 170, 300);
        // At 1920 wide: maxDistX = Clamp(211, 170, 300) = 211, minRightX = Left - 12, minLeftX =
        // Left - Max(24, 38) = Left - 38.
        var minRightX = titleBox.Left - Math.Max(12, (int)(frame.Width * 0.006));
        // Left allowance: let the nameplate reach slightly left of the title so the bounds don't clip it.
        var minLeftX = titleBox.Left - Math.Max(24, (int)(frame.Width * 0.02));
        // Also reused below to filter the downward chain, so the chain keeps the same horizontal
        // window.
        bool StartSet(Rectangle box) => Math.Abs(CenterX(box) - anchorX) <= maxDistX && box.Right >= minRightX && box.Left >= minLeftX;
        var members = new HashSet<int>(chosen.Where(i => StartSet(usable[i].Box)));
        // Fallbacks loosen the filter step by step, first dropping the edge tests and then the
        // distance test, so members is never empty.
        if (members.Count == 0) members = new HashSet<int>(chosen.Where(i => Math.Abs(CenterX(usable[i].Box) - anchorX) <= maxDistX));
        if (members.Count == 0) members = new HashSet<int>(chosen); // matched layout already anchored here
        // Strip any inventory/background block floating *above* the header.
        TrimAboveHeader(members, usable, frame.Height);

        // Grow downward only over the anchor's horizontal span, by simple adjacency, stopping at the
        // first gap so adjacent inventory/background text can't merge in.
        var bounds = RectUtil.Union(members.Select(i => usable[i].Box));
        // At 1080 tall this is 54 px.
        var attach = (int)(frame.Height * 0.050);        // vertical adjacency gap to join a line
        bool BelowOrIn(double cy) => cy > bounds.Top;     // a line that sits on/below the name

        // OrderBy buffers the whole source when the loop starts, so these filters see the starting
        // bounds, not the bounds grown inside the loop.
        var ordered = usable
            .Select((w, i) => (w, i, isUsable: true))
            .Concat(weak.Select(w => (w, i: -1, isUsable: false)))
            .Where(c => c.i < 0 || !members.Contains(c.i))   // weak (unset) entries have no index
            .Where(c => BelowOrIn(CenterY(c.w.Box)) && StartSet(c.w.Box)
                        && HorizontalOverlap(c.w.Box, bounds) >= 0.5 * c.w.Box.Width)
            .OrderBy(c => c.w.Box.Top);

        var chainBottom = bounds.Bottom + attach;
        foreach (var (w, i, isUsable) in ordered)
        {
            // Candidates are sorted by Top, so the first one past the chain ends it; nothing later
            // can reconnect.
            if (w.Box.Top > chainBottom) break;
            // Each joined line moves the reach down to its own bottom plus the gap, so a run of
            // close lines chains on indefinitely.
            chainBottom = Math.Max(chainBottom, w.Box.Bottom + attach);
            if (isUsable)
            {
                bounds = Rectangle.Union(bounds, w.Box);
                members.Add(i);
            }
            // Weak words extend the chain but don't widen the bounds.
        }

        // Headroom above the name: the title's cap height (and any wrapped title line) sits above the
        // header anchor's top.
        var lineHeaderTop = HeaderAnchorTop(members, usable);
        // -1 means no Rarity/Item/Power header among the members, so no headroom is added.
        if (lineHeaderTop >= 0)
        {
            // At 1080 tall the headroom is 77 px above the header top.
            var desiredTop = lineHeaderTop - (int)(frame.Height * NameHeadroomFrac);
            // Only ever raises the top; it never shrinks the bounds.
            if (desiredTop < bounds.Top)
                bounds = Rectangle.FromLTRB(bounds.Left, desiredTop, bounds.Right, bounds.Bottom);
        }

        // Sorting by index returns the words in their original OCR order.
        var memberWords = members.OrderBy(i => i).Select(i => usable[i]).ToList();
        return new DetectedRegion(Pad(bounds, frame), $"ocr-cluster ({memberWords.Count} words)", memberWords);
    }

    /// <summary>Cluster-candidate score + "is it a real item" flag. Each rarity word is strong evidence:
    /// the bias makes an anchored rarity dominate both the adjacent inventory-inspect card and random
    /// world text, by a margin no stat-count can overcome.</summary>
    private static (int score, bool anchored) Score(List<int> cluster, List<OcrWord> words)
    {
        // Word count is the base score, so among clusters with equal evidence the larger one wins.
        var score = cluster.Count;
        var anchored = false;
        foreach (var i in cluster)
        {
            var text = words[i].Text;
            if (ItemVocab.IsRarity(text)) { score += AnchorBonus; anchored = true; }
            if (ItemVocab.IsSlot(text)) score += 40; // the type line names the item; slot-hiding suppresses this
        }

        // An item-word ("Item") next to a power ("Power") also anchors, with or without a rarity word.
        if (HasItemPowerPair(cluster, words)) { score += AnchorBonus; anchored = true; }

        return (score, anchored);
    }

    private static bool HasItemPowerPair(List<int> cluster, List<OcrWord> words)
    {
        var itemBoxes = cluster.Where(i => ItemVocab.IsItemWord(words[i].Text)).Select(i => words[i].Box).ToList();
        if (itemBoxes.Count == 0) return false;
        // Pairs when the two words' vertical centres differ by no more than the taller box's
        // height, i.e. they share a line.
        return cluster.Where(i => ItemVocab.IsPowerWord(words[i].Text)).Select(i => words[i].Box)
            .Any(p => itemBoxes.Any(it => Math.Abs(CenterY(it) - CenterY(p)) <= Math.Max(it.Height, p.Height)));
    }

    /// <summary>Drops words that sit above the header line (beyond a name-height band): covers inventory
    /// grid / background text up top. Only acts once a header (Rarity/Power/Item) is found among the
    /// members — no header → no trim. The cut is the top of the first line below a large enough gap that
    /// lies above the band; everything ending above it is removed.</summary>
    private static void TrimAboveHeader(HashSet<int> members, List<OcrWord> words, int frameHeight)
    {
        var anchorTop = HeaderAnchorTop(members, words);
        if (anchorTop < 0) return;

        var holdCut = anchorTop - NameBandAbove(frameHeight); // first line bottom below this is safe
        var headerLineGap = (int)(frameHeight * HeaderLineGapFrac);

        var cut = int.MinValue;
        var belowTop = int.MaxValue;
        // Walks members from the bottom up; belowTop is the highest top seen so far, which is the
        // top of the block below the current word.
        foreach (var i in members.OrderByDescending(i => words[i].Box.Top))
        {
            var b = words[i].Box;
            // The cut needs a word wholly above the protected band and a vertical gap wider than
            // headerLineGap (32 px at 1080 tall) to everything below it.
            if (belowTop != int.MaxValue && b.Bottom <= holdCut && b.Bottom + headerLineGap < belowTop)
            {
                cut = belowTop;
                break;
            }

            // Min rather than assignment, because several words on one line arrive in any order.
            belowTop = Math.Min(belowTop, b.Top);
        }

        // Removes every member ending at or above the first line below the gap.
        if (cut > int.MinValue) members.RemoveWhere(i => words[i].Box.Bottom <= cut);
    }

    /// <summary>Top of the header "anchor" — the words the item block hangs from. Prefers a Rarity name
    /// that sits no lower than the topmost Item/Power word; a block with no such rarity word anchors on
    /// its Item/Power lines. Returns -1 when neither is present.</summary>
    private static int HeaderAnchorTop(HashSet<int> members, List<OcrWord> words)
    {
        var powered = members.Where(i => ItemVocab.IsItemWord(words[i].Text) || ItemVocab.IsPowerWord(words[i].Text)).ToList();
        var powerTop = powered.Count == 0 ? int.MaxValue : powered.Min(i => words[i].Box.Top);

        // A rarity word lower than the topmost Item/Power word is not used as the anchor.
        var rarity = members.Where(i => ItemVocab.IsRarity(words[i].Text) && words[i].Box.Top <= powerTop).ToList();
        var anchor = rarity.Count > 0 ? rarity : powered;
        return anchor.Count > 0 ? anchor.Min(i => words[i].Box.Top) : -1;
    }

    private static double AnchorCenterX(List<int> cluster, List<OcrWord> words)
    {
        var anchored = cluster.Where(i => ItemVocab.IsRarity(words[i].Text) || ItemVocab.IsPowerWord(words[i].Text) || ItemVocab.IsItemWord(words[i].Text)).ToList();
        // Mean of the header words' horizontal centres; the whole cluster is the fallback when
        // none is present.
        return (anchored.Count > 0 ? anchored : cluster).Average(i => CenterX(words[i].Box));
    }

    /// <summary>Union-find adjacency grouping of the (confident) word boxes, inflated so glyph letter-
    /// spacing merges into one line, and distinct text blocks (separated by a noticeable gap) stay apart.</summary>
    private static List<List<int>> Cluster(Size frame, List<OcrWord> words)
    {
        // At 1920x1080: gapX = 23, gapY = 11. Both boxes are inflated, so words merge when their
        // horizontal gap is under about 46 px.
        var gapX = Math.Max(8, (int)(frame.Width * 0.012));
        var gapY = Math.Max(6, (int)(frame.Height * 0.011));
        var boxes = words.Select(w => Rectangle.Inflate(w.Box, gapX, gapY)).ToArray();

        var n = words.Count;
        var parent = Enumerable.Range(0, n).ToArray();
        // Path halving keeps Find chains short.
        int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
        void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) parent[b] = a; }

        // Compares every pair, O(n²) in the number of confident words.
        for (var i = 0; i < n; i++)
            for (var j = i + 1; j < n; j++)
                if (boxes[i].IntersectsWith(boxes[j])) Union(i, j);

        // GroupBy keeps first-appearance order, so clusters come out ordered by their lowest word
        // index.
        return Enumerable.Range(0, n).GroupBy(Find).Select(g => g.ToList()).ToList();
    }

    private static double CenterX(Rectangle r) => r.X + r.Width / 2.0;

    private static double CenterY(Rectangle r) => r.Y + r.Height / 2.0;

    private static double HorizontalOverlap(Rectangle a, Rectangle b)
    {
        var left = Math.Max(a.Left, b.Left);
        var right = Math.Min(a.Right, b.Right);
        // Zero when the spans don't overlap; never negative.
        return Math.Max(0, right - left);
    }

    private static Rectangle Pad(Rectangle r, Size frame)
    {
        // A small proportional pad so the rounded border and anti-aliased glyph fringe aren't clipped.
        var padX = (int)(frame.Width * 0.016);
        var padTop = (int)(frame.Height * PadTopFrac);
        var padBottom = (int)(frame.Height * 0.02);
        // At 1920x1080 the pad is 30 px left and right, 30 px on top and 21 px below; intersecting
        // with the frame clamps the result to the screen.
        return Rectangle.Intersect(
            new Rectangle(r.X - padX, r.Y - padTop, r.Width + 2 * padX, r.Height + padTop + padBottom),
            new Rectangle(Point.Empty, frame));
    }

    private static DetectedRegion FullFrame(Size frame, string method, List<OcrWord> words)
        => new(new Rectangle(Point.Empty, frame), method, words);
}
