using System.Drawing;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// The tooltip pixels together with the observations the detection path made
/// while finding it. <see cref="Image"/> belongs to this result and is disposed
/// with it.
/// </summary>
public sealed record CaptureResult(
    Bitmap Image,
    string Name,
    string Type,
    string DetectionMethod,
    bool IsFullFrame,
    float OcrConfidence,
    Rectangle Region) : IDisposable
{
    /// <summary>
    /// A `with` copy shares the same Bitmap, so disposing either copy disposes both images.
    /// </summary>
    public void Dispose() => Image.Dispose();
}
