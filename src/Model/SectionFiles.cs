namespace D4BuildGenerator.Model;

/// <summary>
/// File-name prefixes for each capture section.
/// </summary>
public static class SectionFiles
{
	/// <summary>
	/// Prefix searches this list in order, so these prefixes decide the capture file names.
	/// </summary>
	public static readonly IReadOnlyList<(CaptureSectionKind Section, string Prefix)> All =
	[
		(CaptureSectionKind.Equipment, "item-"),
		(CaptureSectionKind.Skills, "skill-"),
		(CaptureSectionKind.Paragon, "paragon-"),
		(CaptureSectionKind.Talisman, "talisman-"),
	];

	public static string Prefix(CaptureSectionKind section)
	{
		foreach (var (kind, prefix) in All)
			if (kind == section)
				return prefix;
		// A section missing from the list falls back to the equipment prefix.
		return "item-";
	}

	/// <summary>
	/// The section's prefix without its trailing dash.
	/// </summary>
	public static string Stem(CaptureSectionKind section) => Prefix(section).TrimEnd('-');

	/// <summary>Suffix for a capture's second file.</summary>
	public const string SecondarySuffix = "-part2";
}
