namespace D4BuildGenerator.Sharing;

/// <summary>The website's page for a session, as its listing gives it.</summary>
/// <param name="Id">The page's id.</param>
/// <param name="PublishedUtc">The website's own page version, compared as text.</param>
public sealed record PublishedBuild(string Id, string PublishedUtc);
