using D4BuildGenerator.Model;

namespace D4BuildGenerator.Capture;

/// <summary>
/// Tracks one section across a reshoot: which items existed before it began and which ids it
/// committed, so older items can be replaced.
/// </summary>
public sealed class SectionReshoot
{
    readonly HashSet<string> _previous;
    readonly SectionReshoot[] _earlierRuns;
    readonly List<string> _fresh = new();

    SectionReshoot(
        CaptureSectionKind section,
        IEnumerable<string> previous,
        IEnumerable<SectionReshoot> earlierRuns)
    {
        Section = section;
        // Ids are matched exactly, with no case folding.
        _previous = new HashSet<string>(previous, StringComparer.Ordinal);
        // Earlier runs of this same section, so a second reshoot still tells
        // new items from re-shot ones.
        _earlierRuns = earlierRuns.Where(r => r.Section == section).ToArray();
    }

    public static SectionReshoot Begin(
        IEnumerable<CapturedItem> items, CaptureSectionKind section,
        IEnumerable<SectionReshoot>? earlierRuns = null)
        => new(section, items.Where(i => i.Section == section).Select(i => i.Id),
            earlierRuns ?? Array.Empty<SectionReshoot>());

    public CaptureSectionKind Section { get; }

    // The shots this reshoot asked for.
    public int Enqueued { get; set; }

    // True once the reshoot produced a gap-free pass, so everything from an earlier
    // visit is genuinely out of date and can be swapped out wholesale.
    public bool Completed { get; set; }

    public IReadOnlyList<string> Fresh => _fresh;

    // An item counts as captured before the reshoot when it was there when the
    // reshoot began, or when an earlier reshoot of this section produced it.
    public bool IsPrevious(CapturedItem item)
        => _previous.Contains(item.Id)
            || _earlierRuns.Any(r => r.Fresh.Contains(item.Id));

    public void Committed(CapturedItem item) => _fresh.Add(item.Id);

    // Equipment is stored per item; skills, paragon and talismans are stored per slot.
    public IReadOnlyList<CapturedItem> Superseded(IEnumerable<CapturedItem> items)
    {
        var all = items.ToList();
        var fresh = new HashSet<string>(_fresh, StringComparer.Ordinal);
        var fresher = all.Where(i => fresh.Contains(i.Id)).ToList();
        // A reshoot that has committed nothing replaces nothing, so the old items stay.
        if (fresher.Count == 0) return Array.Empty<CapturedItem>();

        var previous = all.Where(IsPrevious).ToList();
        if (Completed) return previous;
        // Equipment has no slot to match on, so an unfinished equipment reshoot replaces nothing.
        if (Section == CaptureSectionKind.Equipment) return Array.Empty<CapturedItem>();

        // An unfinished reshoot actually captured, so its slots hold the newest data
        // and every earlier item left behind there is stale.
        var slots = fresher.Select(i => i.SlotKey)
            .Where(k => k != "Unassigned")
            .ToHashSet(StringComparer.Ordinal);
        // "Unassigned" is left out of the set, so earlier items without a slot survive a partial
        // reshoot.
        return previous.Where(i => slots.Contains(i.SlotKey)).ToList();
    }
}
