/*
 * Tests SessionHistory against a temporary root. Each session there is a folder holding
 * capture-log.txt, with an optional sibling <id>.d4build export. List should return sessions
 * newest first, with title and item count read from the export. TryDelete should remove a
 * session's folder and export but refuse folders that are not sessions in the root.
 */
using D4BuildGenerator.Export;

namespace D4BuildGenerator.Tests;

public sealed class SessionHistoryTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("sessions-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Creates the folder, the log file and the optional export, and sets the folder's write time
    /// last so that writing the log file cannot change it afterwards.
    /// </summary>
    private string Session(string id, DateTime written, string? export = null)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, id)).FullName;
        File.WriteAllText(Path.Combine(folder, "capture-log.txt"), "");
        if (export is not null) File.WriteAllText(Path.Combine(_root, id + ".d4build"), export);
        Directory.SetLastWriteTime(folder, written);
        return folder;
    }

    [Fact]
    public void Lists_each_session_folder_newest_first_with_its_export()
    {
        // The export's keys differ in case (Name, ITEMS), and three empty item objects still count
        // as three.
        Session("older", new DateTime(2026, 3, 1, 9, 5, 0), """{"Name":"Whirlwind Barb","ITEMS":[{},{},{}]}""");
        Session("newer", new DateTime(2026, 4, 2, 18, 30, 0));
        // A loose file in the root is not a session and must not be listed.
        File.WriteAllText(Path.Combine(_root, "notes.txt"), "not a session");

        var entries = SessionHistory.List(_root);

        Assert.Equal(["newer", "older"], entries.Select(e => e.Id));
        // Without an export the title falls back to the id, the count is 0, Export reads none, and
        // Captured is the write time formatted to the minute.
        Assert.Equal(("newer", 0, "none", "2026-04-02 18:30"), (entries[0].DisplayTitle, entries[0].ItemCount, entries[0].Export, entries[0].Captured));
        Assert.Equal(("Whirlwind Barb", 3, "older.d4build"), (entries[1].DisplayTitle, entries[1].ItemCount, entries[1].Export));
        Assert.Equal(Path.Combine(_root, "older"), entries[1].SessionDirectory);
        // A missing root gives an empty list rather than an exception.
        Assert.Empty(SessionHistory.List(Path.Combine(_root, "missing")));
    }

    [Fact]
    public void TryDelete_removes_the_export_and_folder_and_refuses_one_outside_root()
    {
        Session("gone", DateTime.Now, """{"name":"x","items":[]}""");
        var kept = Session("kept", DateTime.Now, """{"name":"y","items":[]}""");
        var gone = SessionHistory.List(_root).Single(e => e.Id == "gone");

        Assert.True(SessionHistory.TryDelete(gone, _root, out var error), error);
        Assert.False(Directory.Exists(gone.SessionDirectory) || File.Exists(Path.Combine(_root, "gone.d4build")));
        Assert.True(Directory.Exists(kept) && File.Exists(Path.Combine(_root, "kept.d4build")));

        // A trailing separator must still resolve the id to slashed, so slashed.d4build is removed
        // while the unrelated .d4build file stays.
        var slashed = gone with { SessionDirectory = Session("slashed", DateTime.Now, "{}") + Path.DirectorySeparatorChar };
        File.WriteAllText(Path.Combine(_root, ".d4build"), "not this session's");
        Assert.True(SessionHistory.TryDelete(slashed, _root, out error), error);
        Assert.False(Directory.Exists(slashed.SessionDirectory) || File.Exists(Path.Combine(_root, "slashed.d4build")));
        Assert.True(File.Exists(Path.Combine(_root, ".d4build")));

        // A folder two levels below the root, inside another session, is refused with an error and
        // left in place.
        var outside = Directory.CreateDirectory(Path.Combine(kept, "nested")).FullName;
        Assert.False(SessionHistory.TryDelete(gone with { SessionDirectory = outside }, _root, out error));
        Assert.NotNull(error);
        Assert.True(Directory.Exists(outside));
    }
}
