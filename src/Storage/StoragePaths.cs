/*
 * Fixes the data root in the user profile and its Sessions folder, each computed once.
 */
namespace D4BuildGenerator.Storage;

public static class StoragePaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "D4BuildGenerator");

    public static string SessionsRoot { get; } = Path.Combine(Root, "Sessions");
}
