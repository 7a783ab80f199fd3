using System.Drawing;
using System.IO;

using D4BuildGenerator.Storage;

namespace D4BuildGenerator.Model;

/// <summary>
/// The recorded screen points of the seal plus six charms.
/// </summary>
public static class TalismanCapturePositions
{
	internal static string FilePath() => Path.Combine(StoragePaths.Root, "capture-positions-talisman.json");

	/// <summary>
	/// Null when the file is missing, empty or unreadable. Otherwise the points come in saved
	/// order.
	/// </summary>
	public static IReadOnlyList<Point>? Load() => PointFile.Load(FilePath());

	/// <summary>
	/// Replaces the whole file.
	/// </summary>
	public static void Save(IEnumerable<Point> points) =>
		PointFile.Save(FilePath(), points);
}
