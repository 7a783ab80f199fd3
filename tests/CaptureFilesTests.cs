/*
 * Works on session files in a new temporary folder, deleted in Dispose. It covers retiring
 * captures into a superseded folder with a manifest of what moved, and reading slots, hovers and
 * headers from a capture log. It also covers saving and loading point files. xUnit builds a new
 * instance for each test, so no two tests share a folder.
 */
using System.Drawing;
using D4BuildGenerator.Export;
using D4BuildGenerator.Model;

namespace D4BuildGenerator.Tests;

public sealed class CaptureFilesTests : IDisposable
{
    private readonly string _session = Directory.CreateTempSubdirectory("capture-files-").FullName;

    public void Dispose() => Directory.Delete(_session, recursive: true);

    /// <summary>
    /// Each file holds its own name; the tests look only at whether it exists and where.
    /// </summary>
    private void Touch(string relative) => File.WriteAllText(Path.Combine(_session, relative), relative);

    [Fact]
    public void Retired_files_move_into_superseded_and_the_tombstone_says_what_moved()
    {
        Touch("skill-1.png");
        Touch("skill-1-part2.png");
        var item = new CapturedItem { Id = "a", Section = CaptureSectionKind.Skills, SkillPosition = SkillPosition.Skill3, ImageFile = "skill-1.png", SecondaryImageFile = "skill-1-part2.png" };
        var when = new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc);

        // Retire returns a list of problems. An empty list means both the primary and the
        // secondary image moved.
        Assert.Empty(SupersededCaptures.Retire(_session, item, "reshot", ["Skill 3"], when));

        Assert.False(File.Exists(Path.Combine(_session, "skill-1.png")));
        Assert.True(File.Exists(Path.Combine(_session, "superseded", "skill-1-part2.png")));
        var entry = Assert.Single(SupersededCaptures.Read(_session));
        Assert.Equal((when, "reshot", "Skill 3", "a"), (entry.RetiredUtc, entry.Reason, entry.Slot, entry.Item.Id));
        // MovedFiles holds paths relative to the session, primary image first, then the secondary.
        Assert.Equal([Path.Combine("superseded", "skill-1.png"), Path.Combine("superseded", "skill-1-part2.png")], entry.MovedFiles);
    }

    [Fact]
    public void A_clash_is_reported_the_record_still_written_and_a_damaged_line_skipped()
    {
        Touch("item-2.png");
        // The superseded folder already holds an item-2.png, and its manifest has one line that
        // does not parse.
        Directory.CreateDirectory(Path.Combine(_session, "superseded"));
        File.WriteAllText(Path.Combine(_session, "superseded", "item-2.png"), "older");
        File.WriteAllText(Path.Combine(_session, "superseded", SupersededCaptures.ManifestName), "{ damaged\n");
        var item = new CapturedItem { Id = "b", ImageFile = "item-2.png" };

        var issues = SupersededCaptures.Retire(_session, item, "wrong item", [], DateTime.UtcNow);

        // The clash stops the move and is reported, and the file stays in place. The record is
        // still appended with no moved files, and Read skips the damaged line, so one entry comes
        // back.
        Assert.StartsWith("could not move item-2.png", Assert.Single(issues));
        Assert.True(File.Exists(Path.Combine(_session, "item-2.png")));
        var entry = Assert.Single(SupersededCaptures.Read(_session));
        Assert.Equal("b", entry.Item.Id);
        Assert.Empty(entry.MovedFiles);
    }

    [Fact]
    public void The_capture_log_gives_slots_hovers_and_headers()
    {
        // Lines may carry a time prefix or not. Slot and hover lines attach to the Item ID line
        // above them.
        File.WriteAllLines(Path.Combine(_session, CaptureLogSlots.FileName),
        [
            "[12:00:01] Item ID: a1",
            "[12:00:01] Slot: Skill 2",
            "[12:00:01] Hover: 100, 200",
            "Item ID: b2",
            "Glyph hover: 5,6",
            "Hover: 7,8",
            "Slot: Paragon board 3",
            "Item ID: c3",
            "Hover: 1,2,3",
            "Hover: 9,9",
            "Slot: Skill 99",
            "Item ID: e1",
            "Item ID: ",
            "Slot: Skill 2",
            "[12:00:09] Captured 'Harlequin Crest' (Unique Helm) 300×400px at 10,20 -> item-1.png",
        ]);

        // c3 has a three-number hover and an out-of-range Skill 99 slot, and the test expects it
        // in neither map. e1 has no lines of its own, and the Slot line after the blank Item ID is
        // not recorded under "".
        var slots = CaptureLogSlots.Read(_session);
        var hovers = CaptureLogSlots.ReadHovers(_session);
        var headers = CaptureLogSlots.ReadHeaders(_session);

        Assert.Equal(new CaptureLogSlots.Placement(CaptureSectionKind.Skills, Skill: SkillPosition.Skill2), slots["a1"]);
        Assert.Equal(new CaptureLogSlots.Placement(CaptureSectionKind.Paragon, Paragon: ParagonPosition.Board3), slots["b2"]);
        Assert.False(slots.ContainsKey("c3"));
        Assert.False(slots.ContainsKey("e1"));
        Assert.False(slots.ContainsKey(""));
        Assert.Equal(new CaptureLogSlots.LoggedHover(new Point(100, 200), null), hovers["a1"]);
        Assert.Equal(new CaptureLogSlots.LoggedHover(new Point(7, 8), new Point(5, 6)), hovers["b2"]);
        Assert.False(hovers.ContainsKey("c3"));
        // The header holds the quoted name and the type in parentheses from the Captured line. It
        // is looked up as ITEM-1.PNG although the log writes item-1.png.
        Assert.Equal(("Harlequin Crest", "Unique Helm"), headers["ITEM-1.PNG"]);
        // A session folder that does not exist reads as no slots rather than failing.
        Assert.Empty(CaptureLogSlots.Read(Path.Combine(_session, "missing")));
    }

    [Fact]
    public void Point_files_round_trip_and_anything_unreadable_is_not_recorded()
    {
        var path = Path.Combine(_session, "positions", "points.json");
        // Load gives null before the file exists. Save must create the positions folder, since the
        // round trip below succeeds.
        Assert.Null(PointFile.Load(path));

        PointFile.Save(path, [new Point(1, 2), new Point(3, 4)]);
        Assert.Equal([new Point(1, 2), new Point(3, 4)], PointFile.Load(path));

        // An empty array reads as null, just as malformed JSON does.
        File.WriteAllText(path, "[]");
        Assert.Null(PointFile.Load(path));
        File.WriteAllText(path, "{ not json");
        Assert.Null(PointFile.Load(path));
    }
}
