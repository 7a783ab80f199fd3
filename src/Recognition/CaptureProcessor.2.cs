/*
 * Runs OCR on a full frame, locates the item tooltip from the word boxes, reads name and type only
 * from words whose centres fall inside that region, then may tighten the region with a border pass
 * before cropping the frame to it. A full-frame fallback skips extraction and keeps the whole
 * frame.
 */
using System.Drawing;
using System.Drawing.Imaging;
using D4BuildGenerator.Ocr;

namespace D4BuildGenerator.Recognition;

/// Runs tesseract locally and turns a full-frame capture into a diagnostics-ready result.
public sealed class CaptureProcessor : IDisposable
{
    private readonly OcrEngine _ocr = new();

    public CaptureResult Process(Bitmap frame)
    {
        var ocr = _ocr.Run(frame);
        var region = ItemRegionDetector.Detect(frame.Size, ocr.Words);
        // The integer box centre decides membership, e.g. X=100, Width=51 gives centre x 125, so a
        // word straddling the edge counts only if its middle is inside.
        var regionWords = ocr.Words.Where(w =>
        {
            var bounds = region.Bounds;
            return bounds.Contains(w.Box.X + w.Box.Width / 2, w.Box.Y + w.Box.Height / 2);
        }).ToList();
        var extracted = region.IsFullFrame
            ? new ItemInfo("", "")
            : ItemInfoExtractor.Extract(regionWords);
        // Snap to a known item name. Corrected on the stored ItemInfo so
        // everything that uses the result sees the canonical name.
        if (NameCanonicalizer.AppliesTo(extracted.Type))
            extracted = extracted with { Name = NameCanonicalizer.Canonicalize(extracted.Name) };
        // The crop starts from the detected region and changes only when the refiner returns a
        // different rectangle; word filtering above already used the unrefined bounds.
        var bounds = region.Bounds;
        var method = region.Method;
        if (!region.IsFullFrame)
        {
            var refined = TooltipBorderRefiner.Refine(
                frame,
                region.Bounds,
                region.ContentBounds);
            if (refined != region.Bounds)
            {
                bounds = refined;
                // The suffix records in the result that refinement changed the crop.
                method += " +border";
            }
        }
        var image = frame.Clone(bounds, PixelFormat.Format32bppArgb);
        return new CaptureResult(
            image,
            extracted.Name,
            extracted.Type,
            method,
            region.IsFullFrame,
            ocr.MeanConfidence,
            bounds);
    }

    /// <summary>
    /// The processor owns the OCR engine, so it must be disposed with it.
    /// </summary>
    public void Dispose() => _ocr.Dispose();
}
