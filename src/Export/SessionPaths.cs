namespace D4BuildGenerator.Export;

/// <summary>Checks on the relative file paths a session records.</summary>
public static class SessionPaths
{
    /// <summary>
    /// True only for a relative path that, made full against the session folder, lies inside it:
    /// "", "../x" and "/x" are all false.
    /// </summary>
    public static bool IsInsideSession(string sessionDirectory, string relative)
    {
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative)) return false;
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(sessionDirectory)) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, relative));
        return full.StartsWith(root, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            && full.Length > root.Length;
    }
}
