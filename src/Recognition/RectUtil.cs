using System.Drawing;

namespace D4BuildGenerator.Recognition;

internal static class RectUtil
{
    /// <summary>The union of rectangles; empty when there are none.</summary>
    public static Rectangle Union(IEnumerable<Rectangle> rects)
    {
        var union = Rectangle.Empty;
        foreach (var r in rects)
            union = union.IsEmpty ? r : Rectangle.Union(union, r);
        return union;
    }
}
