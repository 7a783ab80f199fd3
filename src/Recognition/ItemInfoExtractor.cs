using D4BuildGenerator.Ocr;

namespace D4BuildGenerator.Recognition;

public static class ItemInfoExtractor
{
    public static ItemInfo Extract(IReadOnlyList<OcrWord> regionWords)
    {
        var lines = GroupIntoLines(regionWords);
        if (lines.Count == 0) return new ItemInfo("", "");

        // A tooltip opens with the name, then the rarity/type line. The first
        // line holding a rarity word marks the type; the lines above it are the name.
        var rarityIndex = -1;
        // A rarity word below the sixth line is ignored.
        var searchTo = Math.Min(lines.Count, 6);
        for (var i = 0; i < searchTo; i++)
        {
            if (lines[i].Any(w => ItemVocab.IsRarity(w.Text)))
            {
                rarityIndex = i;
                break;
            }
        }

        // Fallback for when OCR drops or mangles the rarity word: the type line
        // is the first with an item word followed by a power word, so the name
        // is everything above it.
        var slotLineIndex = -1;
        if (rarityIndex < 0)
        {
            var slotSearchTo = Math.Min(lines.Count, 8);
            for (var i = 0; i < slotSearchTo; i++)
            {
                var line = lines[i];
                for (var k = 0; k + 1 < line.Count; k++)
                {
                    if (ItemVocab.IsItemWord(line[k].Text) && ItemVocab.IsPowerWord(line[k + 1].Text))
                    {
                        slotLineIndex = i;
                        break;
                    }
                }
                if (slotLineIndex >= 0) break;
            }
        }

        string nameText;
        var typeText = "";
        if (rarityIndex >= 0)
        {
            nameText = JoinLines(lines.Take(rarityIndex).Where(HasSubstance));
            typeText = LineText(lines[rarityIndex]);
            if (rarityIndex + 1 < lines.Count && IsTypeContinuation(lines[rarityIndex + 1]))
            {
                typeText += " " + LineText(lines[rarityIndex + 1]);
            }
            else
            {
                // The slot word may have been dropped by the noise filter;
                // look for it among the raw words just below the rarity line.
                var rescued = RescueSlotWord(regionWords, lines[rarityIndex]);
                if (rescued != null) typeText += " " + rescued;
            }
        }
        else if (slotLineIndex >= 0)
        {
            nameText = JoinLines(lines.Take(slotLineIndex).Where(HasSubstance));
            typeText = LineText(lines[slotLineIndex]);
        }
        else
        {
            // With no type line found, the first line becomes the name and the type stays empty.
            nameText = LineText(lines[0]);
        }

        return new ItemInfo(TidyName(nameText), Tidy(typeText));
    }

    public static ItemInfo ExtractSkill(IReadOnlyList<OcrWord> regionWords)
    {
        return ExtractTitled(regionWords, "Skill");
    }

    public static ItemInfo ExtractParagon(IReadOnlyList<OcrWord> regionWords)
    {
        return ExtractTitled(regionWords, "Paragon");
    }

    // The first line with real letters is the title; the type is fixed.
    private static ItemInfo ExtractTitled(IReadOnlyList<OcrWord> regionWords, string type)
    {
        // Only titled tooltips pass the rescue, so low-confidence words on confident lines survive
        // here.
        var first = GroupIntoLines(regionWords, RescuesLineMate).FirstOrDefault(HasSubstance);
        return new ItemInfo(first == null ? "" : TidyName(LineText(first)), type);
    }

    private static List<List<OcrWord>> GroupIntoLines(
        IReadOnlyList<OcrWord> words,
        Func<OcrWord, List<OcrWord>, bool>? rescue = null)
    {
        var readable = words.Where(w => w.Text.Any(char.IsLetterOrDigit)).ToList();

        // Drop low-confidence junk boxes first, unless the rescue keeps them.
        var solid = readable
            .Where(w => !IsNoise(w) || (rescue?.Invoke(w, readable) ?? false))
            .ToList();
        if (solid.Count == 0) return new();

        // Small, unsure boxes are ornament; drop them before sorting by vertical center.
        var typicalHeight = MedianHeight(solid);
        var ordered = solid
            .Where(w => !IsOrnament(w, typicalHeight))
            .OrderBy(w => w.Box.Y + w.Box.Height / 2d)
            .ToList();
        if (ordered.Count == 0) return new();

        // Words within this distance of a line's anchor center join that line. For example, a
        // median height of 20 gives 12 px; the floor of 4 keeps tiny text from splitting every
        // word.
        var tolerance = Math.Max(4, 0.6 * MedianHeight(ordered));
        var lines = new List<List<OcrWord>>();
        // The anchor is set only when a line starts, so a line is measured from its topmost word
        // and cannot drift downward word by word.
        double lastCenter = double.MinValue;

        foreach (var w in ordered)
        {
            var center = w.Box.Y + w.Box.Height / 2d;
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

        // Left-to-right within each line.
        foreach (var line in lines) line.Sort((a, b) => a.Box.X.CompareTo(b.Box.X));
        return lines;
    }

    /// <summary>
    /// Below 30 is always noise. One- and two-character words need at least 55.
    /// </summary>
    private static bool IsNoise(OcrWord w) =>
        w.Confidence < 30f || (w.Text.Length <= 2 && w.Confidence < 55f);

    /// <summary>
    /// For example, a median height of 20 marks boxes under 12 px with confidence below 85.
    /// </summary>
    private static bool IsOrnament(OcrWord w, double medianHeight) =>
        w.Box.Height < 0.6 * medianHeight && w.Confidence < 85d;

    /// A low-confidence word is kept when it sits on a line of confident words.
    private static bool RescuesLineMate(OcrWord w, List<OcrWord> readable) =>
        LineMates.SitsOnAConfidentLine(w, readable);

    /// <summary>
    /// Only letters count, so lines of digits or symbols never qualify.
    /// </summary>
    private static bool HasSubstance(List<OcrWord> line) => line.Sum(w => w.Text.Count(char.IsLetter)) >= 3;

    /// Looks for a slot word among all words just below the rarity line,
    /// including those the noise filter dropped.
    private static string? RescueSlotWord(IReadOnlyList<OcrWord> words, List<OcrWord> rarityLine)
    {
        // The window for the slot word starts half a line above the rarity line's bottom and ends
        // two lines below it. Its left edge must be within one line height. For example, height
        // 20, bottom 100 and left 50 allow tops 90–140 and lefts 30–70.
        var rarity = RectUtil.Union(rarityLine.Select(w => w.Box));
        // Keeps the window non-empty when the union has zero height.
        var lineHeight = Math.Max(1, rarity.Height);
        // The raw words are searched, so words removed as noise or ornament can still supply the
        // slot.
        return words
            .Where(w => w.Box.Top >= rarity.Bottom - lineHeight / 2 &&
                w.Box.Top <= rarity.Bottom + 2 * lineHeight &&
                Math.Abs(w.Box.Left - rarity.Left) <= lineHeight)
            .OrderBy(w => w.Box.Top)
            .Select(w => ItemVocab.MatchSlot(w.Text))
            .FirstOrDefault(slot => slot != null);
    }

    // A short line right after the rarity line that names a slot continues the type.
    private static bool IsTypeContinuation(List<OcrWord> line)
    {
        // Lines longer than four words are treated as body text.
        if (line.Count > 4)
        {
            return false;
        }

        return line.Any(w => ItemVocab.IsSlot(w.Text));
    }

    private static string LineText(List<OcrWord> line) =>
        string.Join(" ", line.Select(w => w.Text));

    private static string JoinLines(IEnumerable<List<OcrWord>> lines) =>
        string.Join(" ", lines.Select(LineText));

    // Tesseract sometimes hands back lone punctuation glyphs and bullet scraps
    // as words; trim the tooltip ornament, then drop any token that's still
    // nothing but marks.
    private static string Tidy(string s)
    {
        var tokens = s.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.Trim('.', ',', ':', ';', '|', '-', '—', '*', '#', '&', '_'))
            .Where(t => t.Length > 0 && t.Any(char.IsLetterOrDigit))
            .Where(t => t.Length > 1 || char.IsLetterOrDigit(t[0]));
        return string.Join(" ", tokens);
    }

    /// Name line only: an all-caps name is title-cased; names with any
    /// lowercase letter stay as read.
    private static string TidyName(string s)
    {
        var tidied = Tidy(s);
        if (tidied.Length == 0) return tidied;
        // Text without letters, or with any lowercase letter, is returned as is.
        if (!tidied.Any(char.IsLetter) || !tidied.Where(char.IsLetter).All(char.IsUpper))
            return tidied;
        // Lowercased first because ToTitleCase leaves all-uppercase words unchanged.
        return System.Globalization.CultureInfo.InvariantCulture.TextInfo
            .ToTitleCase(tidied.ToLowerInvariant());
    }

    private static double MedianHeight(List<OcrWord> words)
    {
        var heights = words.Select(w => w.Box.Height).OrderBy(h => h).ToList();
        // Upper middle for even counts. Callers only pass non-empty lists.
        return heights[heights.Count / 2];
    }
}
