using System.IO;
using System.Text.Json;
using D4BuildGenerator.Model;
using D4BuildGenerator.Storage;

namespace D4BuildGenerator.Preferences;

/// <summary>
/// Remembers the operator's chosen gear class across runs. A missing,
/// unreadable, or unknown value falls back to the caller's default.
/// </summary>
public sealed class UserPreferences
{
    /// <summary>
    /// Held in the given directory together with the other stored files.
    /// </summary>
    private const string FileName = "preferences.json";

    /// <summary>
    /// The preferences file under the current user's StoragePaths.Root. The
    /// constructor stays for tests, which supply their own directory.
    /// </summary>
    public static UserPreferences ForCurrentUser() => new(StoragePaths.Root);

    private readonly string _path;

    public UserPreferences(string directory)
    {
        _path = Path.Combine(directory, FileName);
    }

    /// <summary>The remembered gear class, or <paramref name="fallback"/> on any problem.</summary>
    public CharacterClass LoadGearClass(CharacterClass fallback = CharacterClass.Barbarian)
    {
        try
        {
            // A first run has no file yet, and that is not an error.
            if (!File.Exists(_path)) { return fallback; }
            var saved = JsonSerializer.Deserialize<PersistedPreferences>(File.ReadAllText(_path));
            // A number not defined by the enum, for example from an edited file, falls back as
            // well.
            return saved?.GearClass is { } c && Enum.IsDefined(c) ? c : fallback;
        }
        catch (IOException) { return fallback; }
        catch (UnauthorizedAccessException) { return fallback; }
        catch (JsonException) { return fallback; }
    }

    /// <summary>False (and silent) when the value is unknown or the file can't be written.</summary>
    public bool TrySaveGearClass(CharacterClass gearClass)
    {
        // An undefined enum value is never written, so the file only ever holds values Load will
        // accept.
        if (!Enum.IsDefined(gearClass)) { return false; }
        try
        {
            // Creates the directory on first save; it does nothing if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path,
                JsonSerializer.Serialize(new PersistedPreferences(gearClass)));
            return true;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Nullable, so a file lacking the property deserializes to null and falls back.
    /// </summary>
    private sealed record PersistedPreferences(CharacterClass? GearClass);
}
