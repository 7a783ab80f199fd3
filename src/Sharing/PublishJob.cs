namespace D4BuildGenerator.Sharing;

/// <summary>
/// What one session's upload is doing.
/// </summary>
/// <remarks>
/// Nothing here is UI. The card names these and draws them.
/// </remarks>
public abstract record PublishJob
{
    /// <summary>Waiting for the capture to finish before uploading.</summary>
    public sealed record Waiting : PublishJob;

    /// <summary>An upload is running now.</summary>
    /// <param name="Progress">0–1 of the file sent.</param>
    public sealed record Uploading(double Progress) : PublishJob;

    /// <summary>The website refused it or was unreachable; <paramref name="WillRetry"/> tells whether another try is scheduled.</summary>
    public sealed record Failed(string Message, bool WillRetry) : PublishJob;
}
