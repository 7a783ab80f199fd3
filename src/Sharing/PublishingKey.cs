using System.Text.RegularExpressions;

namespace D4BuildGenerator.Sharing;

/// <summary>
/// What a publishing key has to look like before it is saved, so a mistaken
/// paste is caught in the field.
/// </summary>
public static partial class PublishingKey
{
    /// <returns>The key to store, or null when the text is not plausibly one.</returns>
    public static string? Normalize(string? input)
    {
        var text = (input ?? "").Trim();
        if (text.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            // Accepts a whole pasted header value. 7 is the length of "Bearer ".
            text = text[7..].Trim();
        }
        return Shape().IsMatch(text) ? text : null;
    }

    /// <summary>
    /// Only 20 to 200 letters, digits, underscores or hyphens are accepted.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{20,200}$")]
    private static partial Regex Shape();
}
