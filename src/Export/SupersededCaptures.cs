namespace D4BuildGenerator.Export;

using System.Text.Json;
using System.Text.Json.Serialization;
using D4BuildGenerator.Model;

/// <summary>Retires captures the builder was not actually seeing: the slot goes back to empty for the next
/// attempt, while the evidence moves to <c>superseded/</c> with a recorded reason instead of being
/// deleted — user data is never destroyed, and the log says what became of every image.</summary>
public static class SupersededCaptures
{
    public const string FolderName = "superseded";
    public const string ManifestName = "superseded.jsonl";
    /// <summary>
    /// Enums are written as names and null members are left out, keeping each manifest line short
    /// and readable.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Moves the capture's image files into <c>superseded/</c> and records the tombstone.
    /// <paramref name="replacedBy"/> names the slots of the captures that supersede it, so the record says
    /// where the content went.</summary>
    public static IReadOnlyList<string> Retire(string sessionDirectory, CapturedItem item, string reason, IReadOnlyList<string> replacedBy, DateTime retiredUtc)
    {
        var issues = new List<string>();
        var moved = new List<string>();
        string folder = Path.Combine(sessionDirectory, FolderName);
        // Without the folder, nothing is moved or recorded, and the single issue says why.
        try { Directory.CreateDirectory(folder); } catch (Exception exception) { return [$"could not create {FolderName}/: {exception.Message}"]; }

        foreach (string? relative in new[] { item.ImageFile, item.SecondaryImageFile })
        {
            // An absent secondary image is skipped, as is any path that does not stay inside the
            // session.
            if (string.IsNullOrEmpty(relative) || !SessionPaths.IsInsideSession(sessionDirectory, relative)) { continue; }
            string source = Path.Combine(sessionDirectory, relative);
            if (!File.Exists(source)) { continue; }
            // Only the file name is kept, so a same-named file already in superseded/ makes the
            // move throw; that is reported rather than overwritten.
            string destinationRelative = Path.Combine(FolderName, Path.GetFileName(relative));
            try
            {
                File.Move(source, Path.Combine(sessionDirectory, destinationRelative));
                moved.Add(destinationRelative);
            }
            catch (Exception exception)
            {
                // A file open in a viewer cannot be moved; better a reported limitation than a destroyed
                // overwrite or a silent mismatch between the manifest and what is on disk.
                issues.Add($"could not move {relative}: {exception.Message}");
            }
        }

        // The tombstone is written even when moves failed. MovedFiles lists only what actually
        // moved, so the record matches the disk.
        var entry = new Entry(retiredUtc, reason, item.SlotLabel, replacedBy, moved, item);
        // One JSON object per line, appended, so earlier tombstones are never rewritten.
        try { File.AppendAllText(Path.Combine(folder, ManifestName), JsonSerializer.Serialize(entry, Options) + Environment.NewLine); }
        catch (Exception exception) { issues.Add($"could not record it in {ManifestName}: {exception.Message}"); }
        return issues;
    }

    public static IReadOnlyList<Entry> Read(string sessionDirectory)
    {
        string path = Path.Combine(sessionDirectory, FolderName, ManifestName);
        if (!File.Exists(path)) { return Array.Empty<Entry>(); }
        var entries = new List<Entry>();
        foreach (string line in File.ReadLines(path))
        {
            if (string.IsNullOrWhiteSpace(line)) { continue; }
            // A line that fails to parse is dropped so one damaged record does not hide the rest.
            try { if (JsonSerializer.Deserialize<Entry>(line, Options) is { } entry) { entries.Add(entry); } } catch (JsonException) { }
        }
        return entries;
    }

    public sealed record Entry(DateTime RetiredUtc, string Reason, string? Slot, IReadOnlyList<string> ReplacedBy, IReadOnlyList<string> MovedFiles, CapturedItem Item);
}
