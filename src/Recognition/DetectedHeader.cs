using D4BuildGenerator.Ocr;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// A detection verified against the hovered item: the region that holds the
/// dominant match, the item it resolved to, the full reading it was verified
/// from and the words that reading placed inside that region.
/// </summary>
public sealed record DetectedHeader(
    DetectedRegion Region,
    ItemInfo? Info,
    OcrResult? Ocr,
    IReadOnlyList<OcrWord> RegionWords);
