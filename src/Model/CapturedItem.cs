using System.ComponentModel;
using System.IO;
using System.Text.Json.Serialization;
#if WINDOWS
using System.Windows.Media;
#endif

namespace D4BuildGenerator.Model;

/// <summary>One capture slot: an equipment item, a skill, a paragon node/glyph, or a talisman.</summary>
/// <remarks>
/// Mutable: editable fields notify when they change.
/// </remarks>
public sealed class CapturedItem : INotifyPropertyChanged
{
	/// <summary>Index of the capture.</summary>
	public int Index { get; init; }

	/// <summary>Which capture section this slot belongs to.</summary>
	public CaptureSectionKind Section { get; init; }

	/// <summary>The slot within <see cref="CaptureSectionKind.Skills"/> when this is a skill capture.</summary>
	public SkillPosition SkillPosition { get; init; }

	/// <summary>The slot within <see cref="CaptureSectionKind.Paragon"/> when this is a paragon capture.</summary>
	public ParagonPosition ParagonPosition { get; init; }

	/// <summary>The slot within <see cref="CaptureSectionKind.Talisman"/> when this is a talisman capture.</summary>
	public TalismanPosition TalismanPosition { get; init; }

	/// <summary>
	/// The capture's position within its section as a name: the gear, skill,
	/// paragon or talisman position.
	/// </summary>
	[JsonIgnore]
	public string SlotKey => Section switch
	{
		CaptureSectionKind.Skills => SkillPosition.ToString(),
		CaptureSectionKind.Paragon => ParagonPosition.ToString(),
		CaptureSectionKind.Talisman => TalismanPosition.ToString(),
		_ => GearPosition.ToString(),
	};

	/// <summary>Human-readable summary of when and how the capture was detected.</summary>
	[JsonIgnore]
	public string DetectionSummary =>
		$"{CapturedAtUtc.ToLocalTime():HH:mm:ss} · {Detection} · OCR {OcrConfidence:0}%";

	/// <summary>
	/// The slot's label, in the section's own terms.
	/// </summary>
	[JsonIgnore]
	public string SlotLabel => Section switch
	{
		CaptureSectionKind.Skills => SkillPositions.Label(SkillPosition),
		CaptureSectionKind.Paragon => ParagonPositions.Label(ParagonPosition),
		CaptureSectionKind.Talisman => TalismanPositions.Label(TalismanPosition),
		_ => GearPositionLabel,
	};

	/// <summary>
	/// Plain-text label for the gear position.
	/// </summary>
	[JsonIgnore]
	public string GearPositionLabel => GearPosition switch
	{
		GearPosition.Unassigned => "Unassigned slot",
		GearPosition.RingUpper => "Upper Ring",
		GearPosition.RingLower => "Lower Ring",
		GearPosition.TwoHandedBludgeoning => "Two-Handed Bludgeoning",
		GearPosition.DualWieldLeft => "Dual Wield — Left",
		GearPosition.DualWieldRight => "Dual Wield — Right",
		GearPosition.TwoHandedSlashing => "Two-Handed Slashing",
		GearPosition.Ranged => "Ranged Weapon",
		GearPosition.MainHand => "Main Hand",
		GearPosition.OffHand => "Off-Hand",
		_ => GearPosition.ToString(),
	};

	/// <summary>
	/// Raises PropertyChanged only when the text actually differs, so setting the same name again
	/// does not refresh bindings.
	/// </summary>
	public string Name
	{
		get => _name;
		set { if (_name != value) { _name = value; OnChanged(nameof(Name)); } }
	}

	/// <summary>
	/// Notifies on change under the same rule as Name.
	/// </summary>
	public string Type
	{
		get => _type;
		set { if (_type != value) { _type = value; OnChanged(nameof(Type)); } }
	}

	/// <summary>
	/// Changing this also notifies GearPositionLabel and SlotLabel, because both are computed from
	/// it. Without those notifications, bindings would keep showing the old label.
	/// </summary>
	public GearPosition GearPosition
	{
		get => _gearPosition;
		set
		{
			// An equal value raises no notifications at all.
			if (_gearPosition == value) return;
			_gearPosition = value;
			OnChanged(nameof(GearPosition));
			OnChanged(nameof(GearPositionLabel));
			OnChanged(nameof(SlotLabel));
		}
	}

	/// <summary>
	/// Path to a second view of the same slot, or null when there is none.
	/// </summary>
	public string? SecondaryImageFile { get; init; }

	/// <summary>Client-space X of the hover that detected the item.</summary>
	public int? HoverX { get; init; }

	/// <summary>Client-space Y of the hover that detected the item.</summary>
	public int? HoverY { get; init; }

	/// <summary>
	/// Client-space X of the glyph hover.
	/// </summary>
	public int? GlyphHoverX { get; init; }

	/// <summary>
	/// Pairs with GlyphHoverX.
	/// </summary>
	public int? GlyphHoverY { get; init; }

	/// <summary>
	/// File name of the full-screen frame the second view was cropped from.
	/// </summary>
	public string? SecondarySourceFrameFile { get; init; }

	/// <summary>
	/// Overlap in pixels where the two views were merged; null when they were not.
	/// </summary>
	public int? MergedOverlapHeight { get; init; }

	/// <summary>
	/// Confidence of the match at the merge's seam.
	/// </summary>
	public double? MergeConfidence { get; init; }

#if WINDOWS
	/// <summary>In-memory preview; not serialized.</summary>
	[JsonIgnore]
	public ImageSource? Thumbnail { get; set; }

	/// <summary>
	/// In-memory preview of the second view; not serialized.
	/// </summary>
	[JsonIgnore]
	public ImageSource? SecondaryThumbnail { get; set; }
#endif

	/// <summary>Unique identity of the capture.</summary>
	public string Id { get; init; } = Guid.NewGuid().ToString("N");

	/// <summary>File name of the captured image.</summary>
	public string ImageFile { get; init; } = "";

	/// <summary>How the name was found.</summary>
	public string Detection { get; init; } = "";

	/// <summary>File name of the full-screen frame this item was cropped from.</summary>
	public string SourceFrameFile { get; init; } = "";

	/// <summary>When the capture happened, in UTC.</summary>
	public DateTime CapturedAtUtc { get; init; }

	/// <summary>OCR's own 0–100 confidence in this name.</summary>
	public float OcrConfidence { get; init; }

	/// <summary>Screen position of the captured region's left edge.</summary>
	public int CaptureX { get; init; }

	/// <summary>
	/// Top edge of the captured region. With CaptureX, CaptureWidth and CaptureHeight it gives the
	/// crop rectangle.
	/// </summary>
	public int CaptureY { get; init; }

	public int CaptureWidth { get; init; }

	public int CaptureHeight { get; init; }

	/// <summary>
	/// Display line, e.g. "ID ab12 · x.png · merged 2 views (40px overlap) · 14:05:09 · ocr · OCR
	/// 87%". An overlap value wins over a second image file, so a merged capture never reads "+
	/// second view".
	/// </summary>
	[JsonIgnore]
	public string Meta => $"ID {Id} · {ImageFile}{MergeSummary} · {DetectionSummary}";

	/// <summary>Notes whether the capture was merged from two views.</summary>
	string MergeSummary => (MergedOverlapHeight, SecondaryImageFile) switch
	{
		({ } overlap, _) => $" · merged 2 views ({overlap}px overlap)",
		(_, not null) => " + second view",
		_ => "",
	};

	/// <summary>
	/// These start empty rather than null, so Name and Type are non-null even before anything sets
	/// them.
	/// </summary>
	private string _name = "";
	private string _type = "";
	private GearPosition _gearPosition;

	/// <summary>
	/// Raised only by the Name, Type and GearPosition setters. Init-only properties never raise it.
	/// </summary>
	public event PropertyChangedEventHandler? PropertyChanged;

	/// <summary>
	/// p is the property name. With no subscribers this does nothing.
	/// </summary>
	void OnChanged(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
}
