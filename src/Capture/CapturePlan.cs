namespace D4BuildGenerator.Capture;

using System.Drawing;
using D4BuildGenerator.Model;

/// <summary>Where a capture's source images come from in the game UI: which section it advances, and the
/// control(s) hovered to reveal the tooltip and its companion.</summary>
public sealed record CapturePlan(
    CaptureSectionKind Section,
    SkillPosition SkillPosition,
    Point Hover,
    ParagonPosition ParagonPosition = ParagonPosition.Unassigned,
    Point? GlyphHover = null,
    TalismanPosition TalismanPosition = TalismanPosition.Unassigned)
{
    public static CapturePlan Skill(SkillPosition position, Point hover) =>
        new(CaptureSectionKind.Skills, position, hover);

    /// <summary>
    /// Talismans leave the skill and paragon positions Unassigned and have no glyph companion.
    /// </summary>
    public static CapturePlan Talisman(TalismanPosition position, Point hover) =>
        new(CaptureSectionKind.Talisman, SkillPosition.Unassigned, hover, ParagonPosition.Unassigned, null, position);

    /// <summary>
    /// The node is the main hover; the glyph hover, when given, reveals the companion tooltip.
    /// </summary>
    public static CapturePlan Paragon(ParagonPosition position, Point node, Point? glyph) =>
        new(CaptureSectionKind.Paragon, SkillPosition.Unassigned, node, position, glyph);
}
