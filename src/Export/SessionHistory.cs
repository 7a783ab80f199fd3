using System.Text.Json;

namespace D4BuildGenerator.Export;

/// <summary>One saved session as the history list shows it.</summary>
public sealed record SessionHistoryEntry(
    string Id,
    string SessionDirectory,
    string DisplayTitle,
    string Captured,
    int ItemCount,
    string Export);

/// <summary>
/// The saved sessions under a root: each a folder, with its .d4build export beside it.
/// </summary>
public static class SessionHistory
{
    private const string ExportExtension = ".d4build";

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>One entry per folder directly inside root, newest first.</summary>
    public static IReadOnlyList<SessionHistoryEntry> List(string root)
    {
        if (!Directory.Exists(root)) return [];
        return new DirectoryInfo(root).GetDirectories()
            .OrderByDescending(d => d.LastWriteTimeUtc)
            .Select(d => Entry(root, d))
            .ToList();
    }

    private static SessionHistoryEntry Entry(string root, DirectoryInfo folder)
    {
        var export = Path.Combine(root, folder.Name + ExportExtension);
        var hasExport = File.Exists(export);
        var summary = hasExport ? ReadExport(export) : null;
        return new SessionHistoryEntry(
            folder.Name,
            folder.FullName,
            string.IsNullOrWhiteSpace(summary?.Name) ? folder.Name : summary.Name,
            folder.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
            summary?.Items?.Count ?? 0,
            hasExport ? Path.GetFileName(export) : "none");
    }

    // An export that can't be read or parsed shows as none was read.
    private static ExportSummary? ReadExport(string path)
    {
        try { return JsonSerializer.Deserialize<ExportSummary>(File.ReadAllText(path), Options); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>
    /// Deletes the session's export and folder. Refuses a folder that is not directly inside root.
    /// </summary>
    public static bool TryDelete(SessionHistoryEntry entry, string root, out string? error)
    {
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(entry.SessionDirectory));
        var parent = Path.GetDirectoryName(folder);
        if (!string.Equals(parent, Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)),
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            error = $"{folder} is not a session folder in {root}.";
            return false;
        }

        try
        {
            var export = Path.Combine(root, Path.GetFileName(folder) + ExportExtension);
            if (File.Exists(export)) File.Delete(export);
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
            error = null;
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            error = e.Message;
            return false;
        }
    }

    private sealed record ExportSummary(string? Name, List<JsonElement>? Items);
}
