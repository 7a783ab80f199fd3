/*
 * Computes the smallest rectangle enclosing every given rectangle; an empty sequence returns
 * Rectangle.Empty.
 */
using System.Drawing;

namespace D4BuildGenerator.Recognition;

internal static class RectUtil
{
    public static Rectangle Union(IEnumerable<Rectangle> rects)
    {
        var u = Rectangle.Empty;
        // The first rectangle replaces the empty seed, so the union never stretches to include the
        // origin.
        foreach (var r in rects) u = u.IsEmpty ? r : Rectangle.Union(u, r);
        return u;
    }
}
