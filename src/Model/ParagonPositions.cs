namespace D4BuildGenerator.Model;

/// <summary>
/// Paragon columns: each column has a node and a glyph point; the starting
/// node comes first, then the four boards.
/// </summary>
public static class ParagonPositions
{
	public const int BoardCount = 4;
	public const int ColumnCount = 5;
	/// <summary>
	/// One output per column, so there are as many outputs as columns.
	/// </summary>
	public const int OutputCount = ColumnCount;
	/// <summary>
	/// A node and a glyph point per column: 2 × 5 = 10.
	/// </summary>
	public const int PointCount = 2 * ColumnCount;

	/// <summary>
	/// Column 0 is StartingNode and columns 1–4 follow it in enum order. Out-of-range columns give
	/// Unassigned.
	/// </summary>
	public static ParagonPosition At(int column) =>
		column is >= 0 and < ColumnCount ? ParagonPosition.StartingNode + column : ParagonPosition.Unassigned;

	/// <summary>The paragon positions' labels, for the manual re-assignment menu.</summary>
	public static string Label(ParagonPosition position) => position switch
	{
		ParagonPosition.Unassigned => "Unassigned paragon column",
		ParagonPosition.StartingNode => "Paragon starting node",
		_ => $"Paragon board {(int)position - 1}",
	};
}
