using System.Text.Json.Serialization;

namespace D4BuildGenerator.Sharing;

/// <summary>
/// What the server answered. Deliberately narrow: just enough for the window
/// to copy a link and say something true, without deserializing the whole build
/// or holding anything about its contents.
/// </summary>
public sealed record PublishResult(
    string Id,
    string SourceId,
    string Url,
    bool Updated)
{
    /// <summary>
    /// Kept as the server's text and may be absent; nothing here parses it into a time.
    /// </summary>
    [JsonPropertyName("publishedUtc")]
    public string? PublishedUtc { get; init; }
}
