/*
 * Describes where a capture hotkey aims: a section, an optional cursor point and a glyph flag that
 * only Paragon targets can set. Equipment always uses one shared instance with no hover point.
 */
using System.Drawing;
using D4BuildGenerator.Model;

namespace D4BuildGenerator.Recognition;

/// <summary>Which slot a capture hotkey points at, plus where (or whether) the cursor was.</summary>
public sealed record CaptureTarget(
    CaptureSectionKind Section,
    Point? Hover,
    bool Glyph = false)
{
    public static readonly CaptureTarget Equipment = new(CaptureSectionKind.Equipment, null);

    public static CaptureTarget Skill(Point hover) => new(CaptureSectionKind.Skills, hover);

    public static CaptureTarget Paragon(Point hover) => new(CaptureSectionKind.Paragon, hover);

    public static CaptureTarget ParagonGlyph(Point hover) => new(CaptureSectionKind.Paragon, hover, true);

    public static CaptureTarget Talisman(Point hover) => new(CaptureSectionKind.Talisman, hover);

    /// <summary>
    /// Equipment returns the shared instance and ignores hover and glyph. Sections other than
    /// Paragon drop the glyph flag, so For(Skills, p, true) gives Glyph false.
    /// </summary>
    public static CaptureTarget For(CaptureSectionKind section, Point? hover, bool glyph = false)
        => section switch
        {
            CaptureSectionKind.Equipment => Equipment,
            CaptureSectionKind.Paragon => new CaptureTarget(section, hover, glyph),
            _ => new CaptureTarget(section, hover)
        };
}
