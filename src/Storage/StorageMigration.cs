/*
 * Moves the old data tree under local application data to the current root under the user profile.
 * The move happens only when the old tree exists and the new one does not. Failures go to the
 * callback and produce false instead of an exception.
 */
namespace D4BuildGenerator.Storage;

public static class StorageMigration
{
    public static string LegacyRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "D4BuildGenerator");

    /// <summary>
    /// E.g. when both trees exist the result is false, so existing current data is never
    /// overwritten.
    /// </summary>
    internal static bool ShouldMove(
        bool legacyExists,
        bool currentExists)
        => legacyExists && !currentExists;

    /// <returns>True when exactly the legacy tree was moved.</returns>
    public static bool Run(Action<string, Exception> onFailure)
        => Move(LegacyRoot, StoragePaths.Root, onFailure);

    internal static bool Move(
        string legacyRoot,
        string currentRoot,
        Action<string, Exception> onFailure)
    {
        try
        {
            if (!ShouldMove(
                Directory.Exists(legacyRoot),
                Directory.Exists(currentRoot)))
                return false;
            // A whole-directory move; if the destination appears after the check, the exception is
            // caught below.
            Directory.Move(legacyRoot, currentRoot);
            return true;
        }
        catch (Exception ex)
        {
            onFailure($"could not move storage from {legacyRoot} to {currentRoot}", ex);
            return false;
        }
    }
}
