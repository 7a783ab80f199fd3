/*
 * Detects a "scroll down" prompt in OCR output. Plain text is matched by a case-insensitive
 * whole-word regex. Positioned words are checked by fuzzy matching: first for a single
 * "scrolldown" token, then for a "scroll"-like word with a "down" cue to its right on the same
 * line. The cues include pairs of fragments that OCR split apart, rejoined when they sit side by
 * side.
 */
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using D4BuildGenerator.Ocr;
using FuzzySharp;

namespace D4BuildGenerator.Recognition;

public static partial class ScrollPromptDetector
{
    [GeneratedRegex(@"\bscroll\s+down\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ScrollDownPattern();

    public static bool ContainsScrollDown(string ocrText) =>
        !string.IsNullOrWhiteSpace(ocrText) && ScrollDownPattern().IsMatch(ocrText);

    public static bool ContainsScrollDown(IReadOnlyList<OcrWord> words)
    {
        // Words below 20 confidence and tokens without a letter are dropped before any fuzzy
        // scoring, so punctuation noise never forms a pair.
        OcrWord[] usable = [.. words.Where(w => w.Confidence >= 20f && w.Text.Any(char.IsLetter))];
        if (usable.Any(w => Similar(w.Text, "scrolldown", 80)))
        {
            return true;
        }

        var scrolls = usable.Where(w => Similar(w.Text, "scroll", 75)).ToList();
        if (scrolls.Count == 0)
        {
            return false;
        }

        var cues = usable.Where(w => Similar(w.Text, "down", 75)).ToList();
        for (var i = 0; i < usable.Length; i++)
        {
            for (var j = i + 1; j < usable.Length; j++)
            {
                // Each pair is put in left-to-right order, so fragments like "do" and "wn" join in
                // reading order whatever their list order.
                var first = usable[i].Box.Left <= usable[j].Box.Left ? usable[i] : usable[j];
                var second = first.Equals(usable[i]) ? usable[j] : usable[i];
                var height = Math.Max(first.Box.Height, second.Box.Height);
                var gap = second.Box.Left - first.Box.Right;
                // The gap may be negative by up to one height, for overlapping boxes, and at most
                // two heights; with height 20 it must lie in -20..40.
                if (SameLine(first, second, height) && gap >= -height && gap <= height * 2 &&
                    Similar(first.Text + second.Text, "down", 75))
                {
                    cues.Add(new OcrWord(first.Text + second.Text,
                        Math.Min(first.Confidence, second.Confidence), Rectangle.Union(first.Box, second.Box)));
                }
            }
        }

        foreach (var scroll in scrolls)
        {
            foreach (var cue in cues)
            {
                var height = Math.Max(scroll.Box.Height, cue.Box.Height);
                var gap = cue.Box.Left - scroll.Box.Right;
                // Scroll and cue may be up to four heights apart, twice the reach used for
                // rejoined fragments.
                if (SameLine(scroll, cue, height) && gap >= -height && gap <= height * 4)
                {
                    return true;
                }
            }
        }
        return false;
    }

    private static bool Similar(string value, string expected, int threshold)
    {
        // Only letters are compared, lowercased. Fewer than three letters never match, so a lone
        // "do" cannot count as a cue.
        var letters = new string(value.Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());
        return letters.Length >= 3 && Fuzz.Ratio(letters, expected) >= threshold;
    }

    private static bool SameLine(OcrWord first, OcrWord second, int height)
    {
        var firstCenter = first.Box.Top + first.Box.Height / 2.0;
        var secondCenter = second.Box.Top + second.Box.Height / 2.0;
        // With height 20, centres up to 20 pixels apart count as one line; small boxes still get 5
        // pixels.
        return Math.Abs(firstCenter - secondCenter) <= Math.Max(5, height);
    }
}
