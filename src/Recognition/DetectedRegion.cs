using System.Drawing;
using D4BuildGenerator.Ocr;

namespace D4BuildGenerator.Recognition;

/// One candidate block to OCR: where it sits, which strategy found it, and the
/// words recognized inside it.
public sealed record DetectedRegion(
    Rectangle Bounds,
    string Method,
    IReadOnlyList<OcrWord> Words)
{
    public bool IsFullFrame => Method.StartsWith("full-frame");

    /// <summary>
    /// When there are no words, this falls back to Bounds. Otherwise it is the tight box around the
    /// words.
    /// </summary>
    public Rectangle ContentBounds =>
        Words.Count == 0 ? Bounds : RectUtil.Union(Words.Select(w => w.Box));
}
