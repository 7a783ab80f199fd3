namespace D4BuildGenerator.Recognition;

/// <summary>The overhang rule with every knob it uses.</summary>
internal sealed record IconOverhangSettings(
    double BandHalfWidthFrac,   // either side of the icon, as a fraction of frame width
    double ReachFrac,           // how far above the header to look, as a fraction of frame height
    int QuietLuma,
    int QuietRun,               // this many consecutive quiet rows ends the scan
    double PadFrac);            // kept above the topmost bright pixel, fraction of frame height

internal static class IconOverhang
{
    public static readonly IconOverhangSettings Skill = new(0.019, 0.05, 95, 8, 0.003);

    /// <summary>
    /// Paragon differs from Skill only in needing a brighter row (118 rather than 95) before that
    /// row counts as content.
    /// </summary>
    public static readonly IconOverhangSettings Paragon = Skill with { QuietLuma = 118 };
}
