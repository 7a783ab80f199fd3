using System.Globalization;
using System.Linq;
using D4BuildGenerator.Ocr;

namespace D4BuildGenerator.Recognition;

public static class ItemInfoExtractor
{
    public static ItemInfo Extract(IReadOnlyList<OcrWord> regionWords)
    {
        var lines = GroupIntoLines(regionWords);
        // With no usable words, both the name and the type come back empty.
        if (lines.Count == 0)
            return new ItemInfo("", "");

        // The rarity line sits between the item name and the slot line, within
        // the first few lines of the tooltip.
        var rarityLine = -1;
        // Only the first six lines are searched, so a rarity word in the item's body text cannot
        // be taken for the header.
        for (var i = 0; i < Math.Min(lines.Count, 6); i++)
        {
            if (lines[i].Any(w => ItemVocab.IsRarity(w.Text)))
            {
                rarityLine = i;
                break;
            }
        }

        // No rarity word found. Fall back to the power headline itself, which
        // still marks where the item name ends.
        var powerLine = -1;
        for (var i = 0; i < Math.Min(lines.Count, 8); i++)
        {
            var line = lines[i];
            // The item word and the power word must be adjacent on one line; j + 1 stays within
            // the line.
            for (var j = 0; j + 1 < line.Count; j++)
            {
                if (ItemVocab.IsItemWord(line[j].Text) && ItemVocab.IsPowerWord(line[j + 1].Text))
                {
                    powerLine = i;
                    break;
                }
            }

            if (powerLine >= 0) break;
        }

        string name;
        string type;
        if (rarityLine >= 0)
        {
            // The name is everything above the rarity line. Lines with fewer than three letters
            // are dropped, so the name can be empty when the rarity line is first.
            name = JoinLines(lines.Take(rarityLine).Where(HasSubstance));
            // Often the slot ("Wand") sits one line further down. Only a short
            // line holding a known slot word counts as its continuation.
            type = LineText(lines[rarityLine]);
            if (rarityLine + 1 < lines.Count && IsTypeContinuation(lines[rarityLine + 1]))
            {
                type += " " + LineText(lines[rarityLine + 1]);
            }
            else
            {
                // Still nothing. Find the slot print nearby by fuzzy match
                // rather than by position, in case OCR blended two lines.
                var slot = RescueSlotWord(regionWords, lines[rarityLine]);
                if (slot != null)
                    type += " " + slot;
            }
        }
        else if (powerLine >= 0)
        {
            name = JoinLines(lines.Take(powerLine).Where(HasSubstance));
            type = "";
        }
        else
        {
            // Nothing recognisable. Fall back to the first line so the confirm
            // screen is not empty, and let the user fix it by hand.
            name = LineText(lines[0]);
            type = "";
        }

        return new ItemInfo(TidyName(name), Tidy(type));
    }

    // Group words into rows by vertical centre, with a tolerance of a fraction
    // of the typical text height.
    private static List<List<OcrWord>> GroupIntoLines(IReadOnlyList<OcrWord> words)
    {
        var usable = words.Where(w => w.Text.Any(char.IsLetterOrDigit)).Where(w => !IsNoise(w)).ToList();
        if (usable.Count == 0) return new List<List<OcrWord>>();

        // Tesseract reads the tooltip's ornamental borders as characters — a
        // stray "1" or "|" out beside the item name. Those blobs are much
        // smaller than the text around them, so drop tokens well below the
        // typical text height before grouping.
        var typicalHeight = MedianHeight(usable);
        // Ornaments are judged against the median of all usable words, then line tolerance against
        // the median of what survives, so a crowd of border blobs cannot shrink the tolerance.
        // Words are ordered by vertical centre, because grouping only ever compares against the
        // current line.
        var working = usable.Where(w => !IsOrnament(w, typicalHeight)).OrderBy(w => w.Box.Y + w.Box.Height / 2.0).ToList();
        if (working.Count == 0) return new List<List<OcrWord>>();
        // The floor of 4 pixels keeps very small text from splitting a single row into several.
        var tolerance = Math.Max(4, 0.6 * MedianHeight(working));

        var lines = new List<List<OcrWord>>();
        double lastCenter = double.MinValue;
        foreach (var w in working)
        {
            var center = w.Box.Y + w.Box.Height / 2.0;
            // A word joins the current line when its centre is within tolerance of the line's
            // first word, not its last, so a gently sloping line cannot creep into the next. With
            // median height 20, tolerance is 12: centres 100, 108 and 111 share a line, and 113
            // starts a new one.
            if (lines.Count > 0 && Math.Abs(center - lastCenter) <= tolerance)
            {
                lines[^1].Add(w);
            }
            else
            {
                lines.Add(new List<OcrWord> { w });
                lastCenter = center;
            }
        }

        // Words arrive in vertical order, so each row is re-sorted left to right before its text
        // is joined.
        foreach (var line in lines) line.Sort((a, b) => a.Box.X.CompareTo(b.Box.X));
        return lines;
    }

    private static bool IsNoise(OcrWord w)
    {
        // Very low confidence tokens, and short tokens at low confidence, are
        // treated as noise.
        return w.Confidence < 30 || (w.Text.Length <= 2 && w.Confidence < 55);
    }

    private static double MedianHeight(List<OcrWord> words)
    {
        var heights = words.Select(w => w.Box.Height).OrderBy(h => h).ToList();
        // This takes the upper median: with four heights it picks the third. The callers only
        // reach this with at least one word.
        return heights[heights.Count / 2];
    }

    private static bool IsOrnament(OcrWord w, double medianHeight)
    {
        // A token well below the median height that is not read with high
        // confidence is an ornament rather than a word.
        return w.Box.Height < 0.6 * medianHeight && w.Confidence < 85;
    }

    // A line with a pile of real letters in it is worth reading. The two-letter
    // "It" that Tesseract makes out from the tooltip's corner ornament is not.
    private static bool HasSubstance(List<OcrWord> line) => line.Sum(w => w.Text.Count(char.IsLetter)) >= 3;

    // Scan for a slot word just below the rarity line by proximity rather than
    // by counting lines, and match it fuzzily: words sharing the rarity line's
    // left edge, from half a line above its bottom to two lines below it, are
    // tried top to bottom.
    private static string? RescueSlotWord(IReadOnlyList<OcrWord> words, List<OcrWord> rarityLine)
    {
        var rarity = RectUtil.Union(rarityLine.Select(w => w.Box));
        // Clamped to 1 so a degenerate box still gives a non-empty window.
        var lineHeight = Math.Max(1, rarity.Height);
        // The window runs from half a line above the rarity line's bottom to two lines below it.
        // The left edge must match within one line height. The first fuzzy slot match from the top
        // wins, and null means none matched.
        return words.Where(w =>
                w.Box.Top >= rarity.Bottom - lineHeight / 2
                && w.Box.Top <= rarity.Bottom + 2 * lineHeight
                && Math.Abs(w.Box.Left - rarity.Left) <= lineHeight)
            .OrderBy(w => w.Box.Top)
            .Select(w => ItemVocab.MatchSlot(w.Text))
            .FirstOrDefault(slot => slot != null);
    }

    private static bool IsTypeContinuation(List<OcrWord> line)
    {
        // A continuation is at most four words, so a full stat line that happens to mention a slot
        // is not appended.
        return line.Count <= 4 && line.Any(w => ItemVocab.IsSlot(w.Text));
    }

    private static string LineText(List<OcrWord> line) => string.Join(" ", line.Select(w => w.Text));

    private static string JoinLines(IEnumerable<List<OcrWord>> lines) => string.Join(" ", lines.Select(LineText));

    private static string Tidy(string s)
    {
        // Collapse double spaces and strip stray edge punctuation that OCR
        // picks up around the tooltip border ("9 Mace: *").
        var cleaned = s.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim('.', ',', ':', ';', '|', '-', '—', '*', '#', '&', '_'))
            .Where(t => t.Length > 0 && t.Any(char.IsLetterOrDigit))
            .Where(t => t.Length > 1 || char.IsLetterOrDigit(t[0]));
        return string.Join(" ", cleaned);
    }

    // Unique-name fonts come through all-caps; title case those so the result
    // looks like a name. Mixed-case names are left alone.
    private static string TidyName(string s)
    {
        s = Tidy(s);
        if (s.Length == 0) return s;
        var letters = s.Where(char.IsLetter).ToList();
        // Only text whose letters are all upper case is title-cased. ToLowerInvariant comes first
        // because ToTitleCase leaves all-capital words as they are.
        return letters.Count > 0 && letters.All(char.IsUpper)
            ? CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s.ToLowerInvariant())
            : s;
    }
}
