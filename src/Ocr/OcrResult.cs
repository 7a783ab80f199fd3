namespace D4BuildGenerator.Ocr;

/// <summary>Text recognized on one frame, with per-word boxes.</summary>
public sealed class OcrResult
{
    /// <summary>
    /// Scaled to 0-100, the same scale as each word's confidence.
    /// </summary>
    public float MeanConfidence { get; init; }

    public string Text { get; init; } = "";

    /// <summary>
    /// Boxes are in the original frame's pixels, not the upscaled image's.
    /// </summary>
    public IReadOnlyList<OcrWord> Words { get; init; } = Array.Empty<OcrWord>();
}
