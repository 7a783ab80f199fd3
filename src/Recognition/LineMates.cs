using D4BuildGenerator.Ocr;

namespace D4BuildGenerator.Recognition;

// Decides whether a word sits on a line of confident words, by its top edge and height.
internal static class LineMates
{
    public const double Confident = 85d;

    // A word's top sits on its line: within this much of a cap unit (= the confident
    // line's minimum height) of the line's highest top.
    private const double CapLineTolerance = 0.35;
    private const double MinHeight = 0.8;  // cap unit fractions
    private const double MaxHeight = 2.0;

    public static bool SitsOnAConfidentLine(OcrWord w, IReadOnlyList<OcrWord> pool)
    {
        var center = w.Box.Y + w.Box.Height / 2.0;
        // Mates are confident words whose vertical centre lies within 0.6 of their own height from
        // this word's centre.
        var mates = pool.Where(p => p.Confidence >= Confident
            && Math.Abs(p.Box.Y + p.Box.Height / 2.0 - center) <= 0.6 * p.Box.Height).ToList();
        if (mates.Count == 0)
            return false;
        var tallestTop = mates.Min(m => m.Box.Top);
        var capUnit = mates.Min(m => m.Box.Height);
        // With a 20 px cap unit, the top must lie within 7 px of the highest mate top, and the
        // height must be 16–40 px.
        return Math.Abs(w.Box.Top - tallestTop) <= CapLineTolerance * capUnit
            && w.Box.Height >= MinHeight * capUnit && w.Box.Height <= MaxHeight * capUnit;
    }
}
