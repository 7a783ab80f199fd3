namespace D4BuildGenerator.Recognition;

/// <summary>
///     Item identification from the tooltip header: the name and the category line beneath it.
/// </summary>
public sealed record ItemInfo(string Name, string? Type);
