using System.Drawing;
using D4BuildGenerator.Export;
using D4BuildGenerator.Model;

namespace D4BuildGenerator.Capture;

// One captured item, expressed only as what is needed to take that shot again:
// where the pointer went and which saved frames to read tooltips from.
public sealed record ReplayShot(
    string ItemId,
    string Frame,
    string? SecondaryFrame,
    CapturePlan? Plan);

public sealed record ReplaySection(
    CaptureSectionKind Section,
    IReadOnlyList<ReplayShot> Shots);

// What a recapture would re-record, grouped by section.
public sealed record ReplayPlan(
    IReadOnlyList<ReplaySection> Sections,
    IReadOnlyList<string> Skipped)
{
    public int ShotCount => Sections.Sum(s => s.Shots.Count);
}

// A session folder already holds every pointer position and every saved frame,
// so reading it back recovers a usable recapture plan without the game.
public static class SessionReplay
{
    /// <summary>
    /// This fixes the order of sections in the plan whatever order the items come in.
    /// </summary>
    static readonly CaptureSectionKind[] Order =
    {
        CaptureSectionKind.Equipment,
        CaptureSectionKind.Skills,
        CaptureSectionKind.Paragon,
        CaptureSectionKind.Talisman,
    };

    public static ReplayPlan Plan(IEnumerable<CapturedItem> items, string directory)
    {
        var all = items.ToList();
        var sections = new List<ReplaySection>();
        var skipped = new List<string>();
        foreach (var section in Order)
        {
            var captured = all
                .Where(i => i.Section == section)
                .OrderBy(i => i.Index)
                .ToList();
            // A section with no items gives neither a plan entry nor a skip note.
            if (captured.Count == 0) continue;

            var shots = new List<ReplayShot>();
            var gaps = new List<string>();
            foreach (var item in captured)
            {
                var shot = Shot(item, directory, out var problem);
                // Every null return from Shot sets problem, so the null-forgiving read holds.
                if (shot is not null) shots.Add(shot);
                else gaps.Add(problem!);
            }

            // A section with any capture that cannot be replayed is left out whole
            // and named with what stopped it.
            if (gaps.Count == 0)
                sections.Add(new ReplaySection(section, shots));
            else
                skipped.Add($"{section}: {gaps.Count} of {captured.Count} capture(s) cannot be replayed " +
                    $"({string.Join("; ", gaps.Distinct())}); kept as they are.");
        }
        return new ReplayPlan(sections, skipped);
    }

    /// <summary>
    /// Returns null with a reason when the item cannot be shot again. Frame paths stay relative to
    /// the session directory.
    /// </summary>
    static ReplayShot? Shot(CapturedItem item, string directory, out string? problem)
    {
        problem = null;
        var frame = Existing(directory, item.SourceFrameFile);
        if (frame is null)
        {
            problem = "no saved source frame";
            return null;
        }

        var second = Existing(directory, item.SecondarySourceFrameFile);
        // A two-frame capture has to be two-frame again; falling back to one frame
        // would capture data the item never had.
        if (second is null && (!string.IsNullOrEmpty(item.SecondarySourceFrameFile) ||
                !string.IsNullOrEmpty(item.SecondaryImageFile) ||
                item.MergedOverlapHeight is not null))
        {
            problem = "no saved second source frame";
            return null;
        }

        // A point counts only when both coordinates were logged; one without the other is treated
        // as missing.
        var hover = item.HoverX is { } hx && item.HoverY is { } hy ? new Point(hx, hy) : (Point?)null;
        var glyph = item.GlyphHoverX is { } gx && item.GlyphHoverY is { } gy ? new Point(gx, gy) : (Point?)null;
        switch (item.Section)
        {
            case CaptureSectionKind.Equipment:
                // Equipment is replayed from the saved frames alone, with no pointer plan.
                return new ReplayShot(item.Id, frame, second, null);
            case CaptureSectionKind.Skills:
                if (item.SkillPosition == SkillPosition.Unassigned || hover is null)
                    break;
                // Skills never carry a second frame, even when one is saved.
                return new ReplayShot(item.Id, frame, null,
                    CapturePlan.Skill(item.SkillPosition, hover.Value));
            case CaptureSectionKind.Paragon:
                if (item.ParagonPosition == ParagonPosition.Unassigned || hover is null)
                    break;
                // The glyph frame can only be reproduced by hovering the glyph again, so it needs
                // a logged glyph point.
                if (second is not null && glyph is null)
                {
                    problem = "glyph frame without a logged glyph hover";
                    return null;
                }
                return new ReplayShot(item.Id, frame, second,
                    CapturePlan.Paragon(item.ParagonPosition, hover.Value, glyph));
            case CaptureSectionKind.Talisman:
                if (item.TalismanPosition == TalismanPosition.Unassigned || hover is null)
                    break;
                return new ReplayShot(item.Id, frame, second,
                    CapturePlan.Talisman(item.TalismanPosition, hover.Value));
        }
        // Reached through the breaks above. A missing hover is reported before a missing slot, and
        // a section value not handled above also lands here.
        problem = hover is null ? "no logged hover point" : "no recorded slot";
        return null;
    }

    // A saved-frame reference is only replayable while it still points inside the
    // session folder and the file is still there.
    static string? Existing(string directory, string? relative)
        => !string.IsNullOrEmpty(relative)
            && SessionPaths.IsInsideSession(directory, relative)
            && File.Exists(Path.Combine(directory, relative))
                ? relative
                : null;
}
