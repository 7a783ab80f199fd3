using System.Drawing;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// Keeps skill crops at least one skill tooltip in size, so every skill picture shows the
/// whole card even when OCR found only part of it.
/// </summary>
public static class SkillCropNormalizer
{
    // The smallest skill tooltip, as fractions of the frame's width and height.
    private const double MinWidthFrac = 0.19;
    private const double MinHeightFrac = 0.26;

    /// <summary>
    /// A smaller crop grows about its centre to the minimum size, then moves, without shrinking,
    /// to lie inside the frame. A crop already that large comes back unchanged.
    /// </summary>
    public static Rectangle Normalize(Size frame, Rectangle crop)
    {
        var width = Math.Max(crop.Width, (int)(frame.Width * MinWidthFrac));
        var height = Math.Max(crop.Height, (int)(frame.Height * MinHeightFrac));
        if (width == crop.Width && height == crop.Height) return crop;

        var x = crop.X + crop.Width / 2 - width / 2;
        var y = crop.Y + crop.Height / 2 - height / 2;
        return new Rectangle(
            Math.Clamp(x, 0, Math.Max(0, frame.Width - width)),
            Math.Clamp(y, 0, Math.Max(0, frame.Height - height)),
            width, height);
    }
}
