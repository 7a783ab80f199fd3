/*
 * Hands all detection to HoverAnchoredRegion.Detect with one shared HoverRegionSettings. This
 * class only fixes the paragon-specific values: fractions relative to the hover point and frame,
 * word-count and size limits, padding, and the status messages.
 */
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
    /// The positional arguments must follow the settings' parameter order, so reordering them would
    /// silently swap meanings. DeadZoneFrac (zero) and SingleLineMaxHeightFrac (0.042) are passed
    /// by name because they have no constant of their own.
    /// </summary>
    private static readonly HoverRegionSettings Settings = new(
        MinConfidence, TopFrac, BottomFrac, DeadZoneFrac: 0, BandHalfWidthFrac,
        MinWords, MinWidthFrac, MinHeightFrac, MaxWidthFrac, MaxHeightFrac,
        PadXFrac, PadYFrac, MethodName: "paragon-region", NoTooltip: "no tooltip text above the hovered paragon icon",
        TooSmall: "text above the paragon icon is too small for a tooltip", TooLarge: "text above the paragon icon spans more than a tooltip",
        TopPadYFrac, SingleLineMaxHeightFrac: 0.042);

    /// <summary>
    /// Exposes the same settings instance to the rest of the assembly, so other code works with
    /// exactly the values Detect uses.
    /// </summary>
    internal static HoverRegionSettings RegionSettings { get => Settings; }
}
