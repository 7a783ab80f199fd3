using System.Drawing;
using System.IO;

using D4BuildGenerator.Storage;

namespace D4BuildGenerator.Model;

/// <summary>
/// The recorded paragon points: for each column a node, optionally followed
/// by its glyph.
/// </summary>
public static class ParagonCapturePositions
{
	internal static string FilePath() => Path.Combine(StoragePaths.Root, "capture-positions-paragon.json");

	/// <summary>
	/// The saved rows, or null when none have been recorded yet.
	/// </summary>
	public static ParagonRow? Load()
	{
		var points = PointFile.Load(FilePath());
		// A missing, empty or unreadable file yields null, so a row always holds at least one
		// point.
		return points is [_, ..] ? new ParagonRow(points) : null;
	}

	public static void Save(IEnumerable<Point> points) =>
		PointFile.Save(FilePath(), points);
}

/// <summary>
/// The recorded paragon points, read as node/glyph pairs per column.
/// </summary>
public sealed class ParagonRow
{
	private readonly IReadOnlyList<Point> _points;

	internal ParagonRow(IReadOnlyList<Point> points) => _points = points;

	/// <summary>
	/// Odd counts round up: 7 points give 4 columns, the last without a glyph. The count is capped
	/// at 5, and points past the tenth are ignored.
	/// </summary>
	public int ColumnCount => Math.Min(ParagonPositions.ColumnCount, (_points.Count + 1) / 2);

	/// <summary>
	/// No bounds check here. The column must be below ColumnCount.
	/// </summary>
	public Point Node(int column) => _points[column * 2];

	public Point? Glyph(int column) =>
		column * 2 + 1 < _points.Count ? _points[column * 2 + 1] : null;

	/// <summary>
	/// One hover per node plus one per glyph, e.g. 7 points give 4 + 3 = 7.
	/// </summary>
	public int HoverCount => Enumerable.Range(0, ColumnCount).Sum(i => Glyph(i).HasValue ? 2 : 1);

	/// <summary>
	/// One picture per column, whether or not it has a glyph.
	/// </summary>
	public int PictureCount => ColumnCount;
}
