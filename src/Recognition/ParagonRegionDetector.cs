using System.Drawing;
using D4BuildGenerator.Ocr;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// Finds the paragon tooltip above a known icon center.
/// </summary>
public static class ParagonRegionDetector
{
    private const double MinConfidence = 85;

    private const double TopFrac = -0.200;
    private const double BottomFrac = -0.035;
    private const double BandHalfWidthFrac = 0.06;

    private const int MinWords = 2;
    private const double MinWidthFrac = 0.05;
    private const double MinHeightFrac = 0.015;
    private const double MaxWidthFrac = 0.22;
    private const double MaxHeightFrac = 0.18;

    private const double PadXFrac = 0.013;
    private const double PadYFrac = 0.016;

    public const double SideReachDeepFrac = 0.12;

    private const double TopPadYFrac = 0.055;

    public static DetectedRegion Detect(Size frame, IReadOnlyList<OcrWord> words, Point hover)
        => HoverAnchoredRegion.Detect(Settings, frame, words, hover);

    /// <summary>
    /// These values are written as literals, not taken from the constants above. Editing a constant
    /// alone changes neither Detect nor RegionSettings.
    /// </summary>
    private static readonly HoverRegionSettings Settings = new(
        MinConfidence: 85, TopFrac: -0.200, BottomFrac: -0.035, DeadZoneFrac: 0, BandHalfWidthFrac: 0.06,
        MinWords: 2, MinWidthFrac: 0.05, MinHeightFrac: 0.015, MaxWidthFrac: 0.22, MaxHeightFrac: 0.18,
        PadXFrac: 0.013, PadYFrac: 0.016, MethodName: "paragon-region", NoTooltip: "no tooltip text above the hovered paragon icon",
        TooSmall: "text above the paragon icon is too small for a tooltip", TooLarge: "text above the paragon icon spans more than a tooltip",
        TopPadYFrac: 0.055, SingleLineMaxHeightFrac: 0.042);

    /// <summary>
    /// This returns the same instance Detect passes to HoverAnchoredRegion, so other callers search
    /// with identical limits.
    /// </summary>
    internal static HoverRegionSettings RegionSettings { get => Settings; }
}
