namespace D4BuildGenerator.Model;

/// <summary>
/// The skill capture slots.
/// </summary>
public static class SkillPositions
{
	/// <summary>Number of skill slots.</summary>
	public const int Count = 6;

	/// <summary>
	/// Index 0 maps to Skill1, the rest to the following enum values. Out-of-range indexes give
	/// Unassigned rather than throwing.
	/// </summary>
	public static SkillPosition At(int index) =>
		index is >= 0 and < Count ? SkillPosition.Skill1 + index : SkillPosition.Unassigned;

	/// <summary>The six assignable positions, for the manual re-assignment menu.</summary>
	public static string Label(SkillPosition position) => position switch
	{
		SkillPosition.Unassigned => "Unassigned skill",
		_ => $"Skill {(int)position}",
	};
}
