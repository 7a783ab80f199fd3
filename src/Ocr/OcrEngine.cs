using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Tesseract;

namespace D4BuildGenerator.Ocr;

/// <summary>
/// Long-lived Tesseract engine. Loading it is expensive (model init), so hold
/// one per app instance and Dispose on shutdown.
/// </summary>
public sealed class OcrEngine : IDisposable
{
    // Upscale applied before recognition; word boxes are mapped back by it.
    private const float PrepScale = 2f;

    private readonly TesseractEngine _engine;

    public OcrEngine(string? tessDataPath = null)
    {
        tessDataPath ??= Path.Combine(AppContext.BaseDirectory, "tessdata");
        // Needs eng.traineddata in the folder; the LSTM-only mode requires LSTM models.
        _engine = new TesseractEngine(tessDataPath, "eng", EngineMode.LstmOnly);
        // Sparse text finds scattered tooltip lines without expecting a page layout.
        _engine.DefaultPageSegMode = PageSegMode.SparseText;
    }

    /// <summary>Recognizes the frame's text, with each word's box in frame pixels.</summary>
    public OcrResult Run(Bitmap frame)
        => Recognize(frame, new Rectangle(Point.Empty, frame.Size), turned: false, frame.Size);

    /// <summary>
    /// Recognizes only the part of the frame inside <paramref name="region"/>, which is clipped to
    /// the frame first. With <paramref name="rotateGlyph"/> the part is turned a clockwise quarter
    /// turn, so text standing bottom-to-top reads upright. Boxes still come back in frame pixels.
    /// </summary>
    public OcrResult RunRegion(Bitmap frame, Rectangle region, bool rotateGlyph = false)
    {
        var window = Rectangle.Intersect(region, new Rectangle(Point.Empty, frame.Size));
        if (window.Width <= 0 || window.Height <= 0) return new OcrResult();
        using var part = frame.Clone(window, PixelFormat.Format24bppRgb);
        if (rotateGlyph) part.RotateFlip(RotateFlipType.Rotate90FlipNone);
        return Recognize(part, window, rotateGlyph, frame.Size);
    }

    // Reads an image that shows the frame's window, turned or not.
    private OcrResult Recognize(Bitmap image, Rectangle window, bool turned, Size frame)
    {
        // The threshold of 140 is the ImagePrep default, passed explicitly here.
        using var prepared = ImagePrep.Prepare(image, PrepScale, 140);
        using var pix = PixConverter.ToPix(prepared);
        using var page = _engine.Process(pix);

        string text = page.GetText() ?? "";
        // The page confidence comes as a 0-1 fraction; word confidences are already in 0-100, so
        // both read on one scale.
        float meanConfidence = page.GetMeanConfidence() * 100f;
        var words = new List<OcrWord>();
        using (var iter = page.GetIterator())
        {
            iter.Begin();
            do
            {
                // continue in a do-while still runs the Next check, so skipped entries move the
                // iterator along.
                if (!iter.TryGetBoundingBox(PageIteratorLevel.Word, out Rect box)) continue;
                string word = iter.GetText(PageIteratorLevel.Word)?.Trim() ?? "";
                if (word.Length == 0) continue;
                float confidence = iter.GetConfidence(PageIteratorLevel.Word);
                words.Add(new OcrWord(word, confidence, ToFrameSpace(box, window, turned, frame)));
            } while (iter.Next(PageIteratorLevel.Word));
        }

        return new OcrResult { Text = text, MeanConfidence = meanConfidence, Words = words };
    }

    // Maps a box on the upscaled image back onto the frame, clipped to it.
    private static Rectangle ToFrameSpace(Rect r, Rectangle window, bool turned, Size frame)
    {
        // At scale 2, a box from 101 to 150 maps to x 50 (Math.Round takes 50.5 to the even 50)
        // and width 25.
        int x = (int)Math.Round(r.X1 / PrepScale);
        int y = (int)Math.Round(r.Y1 / PrepScale);
        // Ceiling, so a mapped box never ends up narrower than the word.
        int w = (int)Math.Ceiling(r.Width / PrepScale);
        int h = (int)Math.Ceiling(r.Height / PrepScale);
        var box = new Rectangle(x, y, Math.Max(1, w), Math.Max(1, h));
        // A turned window is turned back: the turned image is window.Height wide, and its
        // columns are the window's rows counted from the bottom.
        if (turned) box = new Rectangle(box.Y, window.Height - box.Right, box.Height, box.Width);
        box.Offset(window.Location);
        // Rounding can push the box past the frame edge; intersecting clips it, and a box fully
        // outside comes back empty.
        return Rectangle.Intersect(new Rectangle(Point.Empty, frame), box);
    }

    public void Dispose()
    {
        _engine.Dispose();
    }
}
