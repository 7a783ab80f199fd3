using D4BuildGenerator.Storage;

namespace D4BuildGenerator.Model;

/// <summary>
/// One section of Capture Everything: its hotkey, what it captures, and
/// whether its positions have been recorded.
/// </summary>
public sealed record CaptureEverythingLeg(string Hotkey, string What, bool Recorded);

/// <summary>
/// Capture Everything's scope, split into the legs whose positions are
/// recorded and those that are skipped.
/// </summary>
public sealed class CaptureEverythingPlan
{
	/// <summary>
	/// Splits legs by Recorded and keeps the input order in each list. Every leg lands in exactly
	/// one of Planned or Skipped.
	/// </summary>
	public CaptureEverythingPlan(IReadOnlyList<CaptureEverythingLeg> legs)
	{
		Planned = [.. legs.Where(leg => leg.Recorded)];
		Skipped = [.. legs.Where(leg => !leg.Recorded)];
	}

	/// <summary>
	/// Legs whose positions are recorded, in the order given.
	/// </summary>
	public IReadOnlyList<CaptureEverythingLeg> Planned { get; }

	/// <summary>Legs whose positions are not recorded yet.</summary>
	public IReadOnlyList<CaptureEverythingLeg> Skipped { get; }

	/// <summary>
	/// True when no leg is recorded, even if Skipped is not empty.
	/// </summary>
	public bool IsEmpty => Planned.Count == 0;

	/// <summary>
	/// The planned legs' names, joined by arrows.
	/// </summary>
	public string PlannedSummary => string.Join(" -> ", Planned.Select(leg => leg.What));

	/// <summary>
	/// E.g. "Skills (F2), Talisman (F4)". Empty string when nothing is skipped.
	/// </summary>
	public string SkippedSummary =>
		string.Join(", ", Skipped.Select(leg => $"{leg.What} ({leg.Hotkey})"));
}
