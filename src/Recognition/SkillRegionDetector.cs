using System.Drawing;
using D4BuildGenerator.Ocr;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// Finds the skill tooltip above the hovered skill-bar slot.
/// </summary>
public static class SkillRegionDetector
{
    public static DetectedRegion Detect(Size frame, IReadOnlyList<OcrWord> words, Point hover)
        => HoverAnchoredRegion.Detect(Settings, frame, words, hover);

    /// <summary>
    /// The window runs from well above the slot, tall enough for a whole skill tooltip, to just
    /// above it, and reaches a band either side of the hover.
    /// </summary>
    private static readonly HoverRegionSettings Settings = new(
        MinConfidence: 85, TopFrac: -0.600, BottomFrac: -0.020, DeadZoneFrac: 0, BandHalfWidthFrac: 0.16,
        MinWords: 3, MinWidthFrac: 0.05, MinHeightFrac: 0.02, MaxWidthFrac: 0.30, MaxHeightFrac: 0.58,
        PadXFrac: 0.013, PadYFrac: 0.016, MethodName: "skill-region", NoTooltip: "no tooltip text above the hovered skill",
        TooSmall: "text above the skill is too small for a tooltip", TooLarge: "text above the skill spans more than a tooltip");

    /// <summary>
    /// The same instance Detect passes to HoverAnchoredRegion, so the OCR window matches it.
    /// </summary>
    internal static HoverRegionSettings RegionSettings { get => Settings; }
}
