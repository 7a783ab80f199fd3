/*
 * Covers the preferences file and the one-time storage move. UserPreferences saves a gear class to
 * preferences.json in a folder it may have to create, and loading falls back on missing,
 * unparsable or out-of-range content. StorageMigration.Move moves a legacy tree only when the
 * legacy tree exists and the target does not, and it reports failures through a callback instead
 * of throwing.
 */
using D4BuildGenerator.Model;
using D4BuildGenerator.Preferences;
using D4BuildGenerator.Storage;

namespace D4BuildGenerator.Tests;

public sealed class PreferencesAndStorageTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, which Dispose removes with everything in
    /// it, so tests never share files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("prefs-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void The_saved_gear_class_is_read_back_and_bad_files_fall_back()
    {
        var preferences = new UserPreferences(Path.Combine(_dir, "nested"));
        var file = Path.Combine(_dir, "nested", "preferences.json");
        // Before anything is saved, the supplied default comes back, even though the nested folder
        // does not exist yet.
        Assert.Equal(CharacterClass.Warlock, preferences.LoadGearClass(CharacterClass.Warlock));

        Assert.True(preferences.TrySaveGearClass(CharacterClass.Warlock));
        Assert.Equal(CharacterClass.Warlock, new UserPreferences(Path.Combine(_dir, "nested")).LoadGearClass());
        // 9 is cast to CharacterClass as a value the save refuses; the test expects false rather
        // than an exception.
        Assert.False(preferences.TrySaveGearClass((CharacterClass)9));

        File.WriteAllText(file, "{ damaged");
        // With no default passed, both damaged JSON and an unknown numeric class yield Barbarian.
        Assert.Equal(CharacterClass.Barbarian, preferences.LoadGearClass());
        File.WriteAllText(file, """{"GearClass":9}""");
        Assert.Equal(CharacterClass.Barbarian, preferences.LoadGearClass());
    }

    [Fact]
    public void Storage_moves_only_when_the_legacy_tree_exists_and_the_current_one_does_not()
    {
        var legacy = Directory.CreateDirectory(Path.Combine(_dir, "legacy")).FullName;
        File.WriteAllText(Path.Combine(legacy, "publishing.json"), "{}");
        var current = Path.Combine(_dir, "current");
        var failures = new List<string>();

        Assert.True(StorageMigration.Move(legacy, current, (message, _) => failures.Add(message)));
        Assert.True(File.Exists(Path.Combine(current, "publishing.json")) && !Directory.Exists(legacy));

        Directory.CreateDirectory(legacy);
        // The current tree now exists, so a recreated legacy folder is left alone; on the next
        // line neither source exists, so nothing moves and nothing is reported.
        Assert.False(StorageMigration.Move(legacy, current, (message, _) => failures.Add(message)));
        Assert.False(StorageMigration.Move(Path.Combine(_dir, "none"), Path.Combine(_dir, "other"), (message, _) => failures.Add(message)));
        Assert.Empty(failures);
    }

    [Fact]
    public void A_failed_move_is_reported_not_thrown()
    {
        var legacy = Directory.CreateDirectory(Path.Combine(_dir, "legacy")).FullName;
        File.WriteAllText(Path.Combine(_dir, "file"), "");
        Exception? reported = null;

        // The target's parent is a plain file, so creating the directory fails; the callback
        // receives the exception and the legacy tree stays in place.
        Assert.False(StorageMigration.Move(legacy, Path.Combine(_dir, "file", "current"), (_, e) => reported = e));

        Assert.NotNull(reported);
        Assert.True(Directory.Exists(legacy));
    }
}
