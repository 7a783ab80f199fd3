namespace D4BuildGenerator.Model;

/// <summary>The seal plus six charms.</summary>
public static class TalismanPositions
{
	public const int CharmCount = 6;
	/// <summary>
	/// Seal plus charms: 1 + 6 = 7.
	/// </summary>
	public const int Count = 1 + CharmCount;

	/// <summary>
	/// Index 0 is the seal and 1–6 are the charms. Anything else gives Unassigned.
	/// </summary>
	public static TalismanPosition At(int index) =>
		index is >= 0 and < Count ? TalismanPosition.Seal + index : TalismanPosition.Unassigned;

	/// <summary>The seven assignable positions, for the manual re-assignment menu.</summary>
	public static string Label(TalismanPosition position) => position switch
	{
		TalismanPosition.Unassigned => "Unassigned talisman socket",
		TalismanPosition.Seal => "Talisman seal",
		_ => $"Charm {(int)position - 1}",
	};
}
