using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using D4BuildGenerator.Model;

namespace D4BuildGenerator.Export;

/// <summary>
/// Reads a capture folder's capture-log.txt: the slot each item ID was captured for,
/// the cursor positions logged with it, and the file each capture was written to.
/// </summary>
public static class CaptureLogSlots
{
    public const string FileName = "capture-log.txt";

    /// <summary>Drops a leading bracketed prefix and trims the rest.</summary>
    private static string Body(string line)
    {
        // Only a line opening with '[' loses its prefix, up to the first ']'. With no ']' the
        // whole line is kept. For example, "[x] Hover: 3,4" becomes "Hover: 3,4".
        var close = line.StartsWith('[') ? line.IndexOf(']') : -1;
        return (close >= 0 ? line[(close + 1)..] : line).Trim();
    }

    /// <summary>
    /// A capture line is `Captured '{name}' ({type}) {w}×{h}px at {x},{y} -> {file}`;
    /// the file is the pairing.
    /// </summary>
    private static readonly Regex CapturedLine = new(
        @"^Captured '(?<name>.*)' \((?<type>.*)\) \d+×\d+px at .*? -> (?<file>\S+\.png)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// The cursor positions logged after each `Item ID` line: `Hover: x,y` and
    /// `Glyph hover: x,y`. Any other line except a slot label ends the entry.
    /// </summary>
    public static IReadOnlyDictionary<string, LoggedHover> ReadHovers(string directory)
    {
        var result = new Dictionary<string, LoggedHover>(StringComparer.Ordinal);
        var path = Path.Combine(directory, FileName);
        // A missing log gives an empty map rather than an error.
        if (!File.Exists(path))
        {
            return result;
        }

        string? itemID = null;
        foreach (var line in File.ReadLines(path))
        {
            var body = Body(line);
            if (body.StartsWith(ItemIDPrefix, StringComparison.Ordinal))
            {
                itemID = body[ItemIDPrefix.Length..].Trim();
            }
            else if (itemID is not null && !body.StartsWith(SlotPrefix, StringComparison.Ordinal))
            {
                if (body.StartsWith(HoverPrefix, StringComparison.Ordinal) &&
                    ParsePoint(body[HoverPrefix.Length..]) is { } hover)
                {
                    // Merging with the existing entry keeps a glyph point logged earlier. A
                    // repeated hover for the same ID replaces the earlier one.
                    result[itemID] = (result.GetValueOrDefault(itemID) ?? new LoggedHover(null, null)) with { Hover = hover };
                }
                else if (body.StartsWith(GlyphHoverPrefix, StringComparison.Ordinal) &&
                    ParsePoint(body[GlyphHoverPrefix.Length..]) is { } glyphHover)
                {
                    result[itemID] = (result.GetValueOrDefault(itemID) ?? new LoggedHover(null, null)) with { Glyph = glyphHover };
                }
                else
                {
                    // A malformed hover line also ends up here. Any line that isn't a valid hover
                    // stops later hovers from attaching to this ID.
                    itemID = null;
                }
            }
        }

        return result;
    }

    /// <summary>A logged cursor position, `x,y`; null on a line too malformed to trust.</summary>
    private static Point? ParsePoint(string text)
    {
        var fields = text.Split(',');
        // Exactly two fields are required, so "3,4,5" gives null. int.TryParse accepts surrounding
        // spaces, so "3, 4" gives (3, 4).
        return fields is [var x, var y] && int.TryParse(x, out var px) && int.TryParse(y, out var py)
            ? new Point(px, py)
            : null;
    }

    /// <summary>
    /// Every file named by a capture line, with the name and type that line gave it,
    /// keyed case-insensitively.
    /// </summary>
    public static IReadOnlyDictionary<string, (string Name, string Type)> ReadHeaders(string directory)
    {
        var result = new Dictionary<string, (string Name, string Type)>(StringComparer.OrdinalIgnoreCase);
        var path = Path.Combine(directory, FileName);
        if (!File.Exists(path))
        {
            return result;
        }

        foreach (var line in File.ReadLines(path))
        {
            // The greedy name group runs to the last "' (" that still lets the rest match, so a
            // name containing that text still parses.
            if (CapturedLine.Match(Body(line)) is not { Success: true } match)
            {
                continue;
            }

            // Files whose names differ only in case share a key, and a later capture line
            // overwrites an earlier one.
            result[match.Groups["file"].Value] = (match.Groups["name"].Value, match.Groups["type"].Value);
        }

        return result;
    }

    /// <summary>
    /// Labels must be unique across all three enums. A duplicate makes ToDictionary throw when the
    /// class is first used.
    /// </summary>
    private static readonly Dictionary<string, Placement> Labels = Enum.GetValues<SkillPosition>()
        .Select(p => KeyValuePair.Create(SkillPositions.Label(p), new Placement(CaptureSectionKind.Skills, Skill: p)))
        .Concat(Enum.GetValues<ParagonPosition>()
            .Select(p => KeyValuePair.Create(ParagonPositions.Label(p), new Placement(CaptureSectionKind.Paragon, Paragon: p))))
        .Concat(Enum.GetValues<TalismanPosition>()
            .Select(p => KeyValuePair.Create(TalismanPositions.Label(p), new Placement(CaptureSectionKind.Talisman, Talisman: p))))
        .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);

    private const string SlotPrefix = "Slot: ";
    private const string ItemIDPrefix = "Item ID:";
    private const string HoverPrefix = "Hover: ";
    private const string GlyphHoverPrefix = "Glyph hover: ";

    /// <summary>
    /// Maps each item ID to the placement named by the `Slot:` label that follows it, in
    /// file order. Later labels replace earlier ones on the same ID.
    /// </summary>
    public static IReadOnlyDictionary<string, Placement> Read(string directory)
    {
        var result = new Dictionary<string, Placement>(StringComparer.Ordinal);
        var path = Path.Combine(directory, FileName);
        if (!File.Exists(path))
        {
            return result;
        }

        string? itemID = null;
        foreach (var line in File.ReadLines(path))
        {
            var body = Body(line);
            if (body.StartsWith(ItemIDPrefix, StringComparison.Ordinal))
            {
                itemID = body[ItemIDPrefix.Length..].Trim();
            }
            else if (body.StartsWith(SlotPrefix, StringComparison.Ordinal))
            {
                // The label must match exactly, case included. An empty item ID is never stored.
                if (!string.IsNullOrEmpty(itemID) && Labels.TryGetValue(body[SlotPrefix.Length..], out var placement))
                {
                    result[itemID] = placement;
                }
                // Any Slot line consumes the pending ID, matched or not. A second label without a
                // new Item ID line is ignored.
                itemID = null;
            }
        }

        return result;
    }

    /// <summary>
    /// The cursor positions logged for one item. Either may be unlogged.
    /// </summary>
    public sealed record LoggedHover(Point? Hover, Point? Glyph);

    /// <summary>
    /// Where a sweep recorded an image: the section and its position within it.
    /// </summary>
    public sealed record Placement(
        CaptureSectionKind Section,
        SkillPosition Skill = SkillPosition.Unassigned,
        ParagonPosition Paragon = ParagonPosition.Unassigned,
        TalismanPosition Talisman = TalismanPosition.Unassigned);
}
