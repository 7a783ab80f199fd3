/*
 * Covers SessionReplay.Plan, which groups saved captures by section, in a fixed order, into replay
 * shots, and SessionPaths.IsInsideSession, which keeps frame file names within the session folder.
 * If any capture in a section cannot be replayed, the whole section is dropped and reported in
 * Skipped.
 */
using System.Drawing;
using D4BuildGenerator.Capture;
using D4BuildGenerator.Export;
using D4BuildGenerator.Model;

namespace D4BuildGenerator.Tests;

public sealed class SessionReplayTests : IDisposable
{
    private readonly string _session = Directory.CreateTempSubdirectory("session-").FullName;

    public SessionReplayTests()
    {
        // Plan succeeds with these zero-byte files, so only their presence in the session folder
        // matters here.
        foreach (var name in new[] { "frame-1.png", "frame-2.png", "frame-3.png" })
            File.WriteAllText(Path.Combine(_session, name), "");
    }

    public void Dispose() => Directory.Delete(_session, recursive: true);

    [Fact]
    public void Plans_sections_in_fixed_order_and_skills_drop_a_second_frame()
    {
        // Items are listed out of section order to show that Plan sorts them.
        CapturedItem[] items =
        [
            new() { Id = "t", Index = 0, Section = CaptureSectionKind.Talisman, TalismanPosition = TalismanPosition.Seal, SourceFrameFile = "frame-3.png", HoverX = 5, HoverY = 6 },
            new() { Id = "s", Index = 0, Section = CaptureSectionKind.Skills, SkillPosition = SkillPosition.Skill2, SourceFrameFile = "frame-2.png", SecondarySourceFrameFile = "frame-3.png", HoverX = 1, HoverY = 2 },
            new() { Id = "e", Index = 0, Section = CaptureSectionKind.Equipment, SourceFrameFile = "frame-1.png" },
        ];

        var plan = SessionReplay.Plan(items, _session);

        Assert.Empty(plan.Skipped);
        // Equipment, then Skills, then Talisman, regardless of input order.
        Assert.Equal([CaptureSectionKind.Equipment, CaptureSectionKind.Skills, CaptureSectionKind.Talisman], plan.Sections.Select(s => s.Section));
        // The skill's second frame adds no shot, so three items give three shots.
        Assert.Equal(3, plan.ShotCount);
        // Equipment has no hover point, so its shot has no plan and no secondary frame.
        Assert.Equal(new ReplayShot("e", "frame-1.png", null, null), plan.Sections[0].Shots[0]);
        // For the skill the secondary frame becomes null, and the hover (1, 2) builds its capture
        // plan.
        Assert.Equal(new ReplayShot("s", "frame-2.png", null, CapturePlan.Skill(SkillPosition.Skill2, new Point(1, 2))), plan.Sections[1].Shots[0]);
        Assert.Equal(CapturePlan.Talisman(TalismanPosition.Seal, new Point(5, 6)), plan.Sections[2].Shots[0].Plan);
    }

    /// <summary>
    /// Each case breaks the second capture in one way: a missing file, a path leaving the session,
    /// no hover X, or a second frame on a paragon capture without a logged glyph hover.
    /// </summary>
    [Theory]
    [InlineData("missing.png", null, 1, "no saved source frame")]
    [InlineData("../frame-1.png", null, 1, "no saved source frame")]
    [InlineData("frame-1.png", null, null, "no logged hover point")]
    [InlineData("frame-1.png", "frame-2.png", 1, "glyph frame without a logged glyph hover")]
    public void A_section_with_any_shot_that_cannot_be_replayed_is_skipped_whole(
        string frame, string? second, int? hoverX, string reason)
    {
        CapturedItem[] items =
        [
            new() { Id = "good", Index = 0, Section = CaptureSectionKind.Paragon, ParagonPosition = ParagonPosition.Board1, SourceFrameFile = "frame-1.png", HoverX = 1, HoverY = 1 },
            new() { Id = "bad", Index = 1, Section = CaptureSectionKind.Paragon, ParagonPosition = ParagonPosition.Board2, SourceFrameFile = frame, SecondarySourceFrameFile = second, HoverX = hoverX, HoverY = 1 },
        ];

        var plan = SessionReplay.Plan(items, _session);

        Assert.Empty(plan.Sections);
        // Even though the first capture is fine, the whole Paragon section is left out, and one
        // message gives the count and the reason.
        Assert.Equal($"Paragon: 1 of 2 capture(s) cannot be replayed ({reason}); kept as they are.", Assert.Single(plan.Skipped));
    }

    [Fact]
    public void Session_paths_stay_inside_the_session()
    {
        // Paths are judged after normalisation: superseded/../frame-1.png resolves back inside,
        // while an empty name, a parent-relative path, a rooted path and "." (the session folder
        // itself) are refused.
        Assert.True(SessionPaths.IsInsideSession(_session, "frame-1.png"));
        Assert.True(SessionPaths.IsInsideSession(_session, "superseded/../frame-1.png"));
        Assert.False(SessionPaths.IsInsideSession(_session, ""));
        Assert.False(SessionPaths.IsInsideSession(_session, "../x"));
        Assert.False(SessionPaths.IsInsideSession(_session, "/x"));
        Assert.False(SessionPaths.IsInsideSession(_session, "."));
    }
}
