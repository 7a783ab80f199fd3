namespace D4BuildGenerator.Recognition;

/// <summary>
/// The fixed vocabulary Diablo 4 uses on an item tooltip — rarity/quality names, inventory slots, and
/// the two type labels common to every tooltip — plus the fuzzy match that ties them to noisy OCR
/// tokens. The fixed wording, fuzzily matched to absorb OCR noise (`Cornmon`→Common, trailing
/// punctuation on labels), lets the tooltip be pinned reliably in what's otherwise
/// cluttered text — including the case where the item *name* itself is unreadable.
/// </summary>
public static class ItemVocab
{
    /// <summary>
    /// MatchIndex returns the first entry that reaches the score, so list order decides ties. Slots
    /// and SlotsLower must stay index-parallel because MatchSlot maps back through the index.
    /// </summary>
    public static readonly string[] Rarities = ["Common", "Magic", "Rare", "Legendary", "Unique", "Mythic", "Ancestral", "Sacred"];
    public static readonly string[] Slots = ["Helm", "Chest", "Armor", "Gloves", "Pants", "Boots", "Amulet", "Ring", "Shield", "Focus", "Totem", "Offhand", "Sword", "Axe", "Mace", "Dagger", "Wand", "Staff", "Bow", "Crossbow", "Scythe", "Polearm", "Glaive", "Quarterstaff", "Flail", "Spear", "One-Handed", "Two-Handed", "Weapon", "Talisman", "Charm", "Rune", "Gem"];
    private static readonly string[] UniqueOrMythic = ["Unique", "Mythic"];

    // Pre-lowered copies of the vocabularies, so each match only lowers the token once.
    private static readonly string[] RaritiesLower = ToLower(Rarities);
    private static readonly string[] SlotsLower = ToLower(Slots);
    private static readonly string[] UniqueOrMythicLower = ToLower(UniqueOrMythic);

    private static string[] ToLower(string[] words) => Array.ConvertAll(words, w => w.ToLowerInvariant());

    private static bool MatchesAnyLower(string token, string[] vocabLower, int minScore)
        => MatchIndex(token, vocabLower, minScore) >= 0;

    // Returns the index of the first entry in vocabLower that reaches minScore, or -1. The length
    // prefilter skips the Ratio call for candidates that differ by more than 2 characters; tokens shorter
    // than 3 characters never match, so OCR fragments like "he" can't hit Helm.
    private static int MatchIndex(string token, string[] vocabLower, int minScore)
    {
        // Trailing punctuation is stripped only for vocabulary matches; the Item/Power checks
        // below don't strip it.
        var t = token.Trim().TrimEnd('.', ',', ':', ';').ToLowerInvariant();
        if (t.Length < 3) return -1;

        for (var i = 0; i < vocabLower.Length; i++)
            if (Math.Abs(t.Length - vocabLower[i].Length) <= 2 && FuzzySharp.Fuzz.Ratio(t, vocabLower[i]) >= minScore)
                return i;
        return -1;
    }

    public static bool IsRarity(string token) => MatchesAnyLower(token, RaritiesLower, 87);

    public static bool IsSlot(string token) => MatchesAnyLower(token, SlotsLower, 87);

    /// <summary>The canonical slot (<c>Helm</c>, <c>Chest</c>, …) that a token's slot word fuzzily matches, or
    /// <c>null</c> if it isn't one.</summary>
    public static string? MatchSlot(string token)
    {
        var i = MatchIndex(token, SlotsLower, 87);
        return i >= 0 ? Slots[i] : null;
    }

    /// <summary>True for the Unique / Mythic rarity words.</summary>
    public static bool IsUniqueOrMythic(string token) => MatchesAnyLower(token, UniqueOrMythicLower, 87);

    /// <summary>
    /// The Item/Power checks use a lower threshold (80), with no length prefilter and no minimum
    /// length, unlike the vocabulary matches.
    /// </summary>
    public static bool IsItemWord(string token) => FuzzySharp.Fuzz.Ratio(token.Trim().ToLowerInvariant(), "item") >= 80;

    public static bool IsPowerWord(string token) => FuzzySharp.Fuzz.Ratio(token.Trim().ToLowerInvariant(), "power") >= 80;
}
