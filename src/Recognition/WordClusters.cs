using System.Drawing;
using D4BuildGenerator.Ocr;

namespace D4BuildGenerator.Recognition;

/// <summary>Boxes that sit on one line with nothing wider than a small gap between them.</summary>
/// <remarks>
/// Words that don't overlap as-is can still be one piece of text. Inflating each box by the
/// largest gap that should still count and joining overlaps rebuilds the lines.
/// </remarks>
internal static class WordClusters
{
    public static List<List<int>> Build(Size frame, List<OcrWord> words)
    {
        // For example, 1920 × 1080 gives gaps of 23 and 11 pixels. Since both boxes are inflated,
        // words up to twice that far apart join.
        int gapX = Math.Max(8, (int)(frame.Width * 0.012));
        int gapY = Math.Max(6, (int)(frame.Height * 0.011));
        var boxes = words.Select(w => Rectangle.Inflate(w.Box, gapX, gapY)).ToArray();

        int n = words.Count;
        var parent = Enumerable.Range(0, n).ToArray();
        int Find(int i) { while (parent[i] != i) i = parent[i] = parent[parent[i]]; return i; }
        void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) parent[b] = a; }

        for (int i = 0; i < n; i++)
            for (int j = i + 1; j < n; j++)
                if (boxes[i].IntersectsWith(boxes[j])) Union(i, j);

        // Every word lands in exactly one group, and groups follow the order of their first word.
        // No words gives no groups.
        return Enumerable.Range(0, n).GroupBy(Find).Select(g => g.ToList()).ToList();
    }
}
