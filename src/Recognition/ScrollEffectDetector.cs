using System.Drawing;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// Tells whether two shots differ visibly inside an area, beyond capture noise.
/// </summary>
public static class ScrollEffectDetector
{
    // A pixel whose luma moves by more than this has changed.
    private const int NoiseMargin = 24;

    // Changed pixels must make up more than this share of the area.
    private const double MinChangedShare = 0.01;

    public static bool HasVisibleChange(Bitmap previousShot, Bitmap shot, Rectangle area)
    {
        area.Intersect(new Rectangle(Point.Empty, previousShot.Size));
        area.Intersect(new Rectangle(Point.Empty, shot.Size));
        if (area.Width <= 0 || area.Height <= 0) return false;

        var before = LumaField.From(previousShot);
        var after = LumaField.From(shot);
        var changed = 0;
        for (var y = area.Top; y < area.Bottom; y++)
            for (var x = area.Left; x < area.Right; x++)
                if (Math.Abs(after[x, y] - before[x, y]) > NoiseMargin) changed++;

        return changed > (double)area.Width * area.Height * MinChangedShare;
    }
}
