/*
 * Reads and writes lists of screen points as indented JSON arrays of X/Y objects, and creates the
 * folder when saving.
 */
using System.Drawing;
using System.IO;
using System.Text.Json;

namespace D4BuildGenerator.Model;

/// <summary>JSON point-list reader/writer shared by every positions file.</summary>
internal static class PointFile
{
	public static IReadOnlyList<Point>? Load(string path)
	{
		try
		{
			if (!File.Exists(path))
				return null;
			var stored = JsonSerializer.Deserialize<List<StoredPoint>>(File.ReadAllText(path));
			// An empty array or a JSON null loads as null, so callers treat it the same as a
			// missing file.
			return stored is { Count: > 0 } ? [.. stored.Select(p => new Point(p.X, p.Y))] : null;
		}
		catch
		{
			return null; // an unreadable file counts as not recorded
		}
	}

	public static void Save(string path, IEnumerable<Point> points)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		var stored = points.Select(p => new StoredPoint(p.X, p.Y)).ToList();
		File.WriteAllText(path, JsonSerializer.Serialize(stored, JsonOptions));
	}

	static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

	/// <summary>
	/// Points are converted to and from this record so that the JSON holds only X and Y.
	/// </summary>
	record StoredPoint(int X, int Y);
}
