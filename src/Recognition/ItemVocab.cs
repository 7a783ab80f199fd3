/*
 * Matches single OCR tokens against fixed tooltip vocabularies using FuzzySharp ratio scores, so
 * small misreads still count. The rarity, slot and unique-or-mythic checks share MatchIndex over
 * lower-cased copies of the word lists, built once when the class loads. The item and power checks
 * each compare against a single word.
 */
using FuzzySharp;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// Fuzzy vocabulary for item tooltips: rarities, slots and the item-power line.
/// </summary>
public static class ItemVocab
{
    public static readonly string[] Rarities =
        ["Common", "Magic", "Rare", "Legendary", "Unique", "Mythic", "Ancestral", "Sacred"];

    public static readonly string[] Slots =
        ["Helm", "Chest", "Armor", "Gloves", "Pants", "Boots", "Amulet", "Ring", "Shield", "Focus", "Totem", "Offhand",
         "Sword", "Axe", "Mace", "Dagger", "Wand", "Staff", "Bow", "Crossbow", "Scythe", "Polearm",
         "Glaive", "Quarterstaff", "Flail", "Spear", "One-Handed", "Two-Handed", "Weapon", "Talisman",
         "Charm", "Rune", "Gem"];

    private static readonly string[] UniqueOrMythic = ["Unique", "Mythic"];

    /// <summary>
    /// The lower-cased arrays keep the order of the public ones, so an index returned by MatchIndex
    /// maps straight back to the original spelling in MatchSlot.
    /// </summary>
    private static readonly string[] RaritiesLower = ToLower(Rarities);
    private static readonly string[] SlotsLower = ToLower(Slots);
    private static readonly string[] UniqueOrMythicLower = ToLower(UniqueOrMythic);

    private static string[] ToLower(string[] words) => Array.ConvertAll(words, w => w.ToLowerInvariant());

    private static bool MatchesAnyLower(string token, string[] vocabLower, int minScore)
        => MatchIndex(token, vocabLower, minScore) >= 0;

    private static int MatchIndex(string token, string[] vocabLower, int minScore)
    {
        // Trailing punctuation is stripped so that "Legendary," still matches. A token shorter
        // than three characters after trimming never matches anything.
        var t = token.Trim().TrimEnd('.', ',', ':', ';').ToLowerInvariant();
        if (t.Length < 3)
            return -1;
        for (var i = 0; i < vocabLower.Length; i++)
        {
            // Entries whose length differs by more than two characters are skipped before scoring.
            // The first entry in list order that reaches minScore wins, not the highest-scoring
            // one.
            if (Math.Abs(t.Length - vocabLower[i].Length) <= 2 && Fuzz.Ratio(t, vocabLower[i]) >= minScore)
                return i;
        }
        return -1;
    }

    public static bool IsRarity(string token) => MatchesAnyLower(token, RaritiesLower, 87);

    public static bool IsSlot(string token) => MatchesAnyLower(token, SlotsLower, 87);

    public static string? MatchSlot(string token)
    {
        var i = MatchIndex(token, SlotsLower, 87);
        return i >= 0 ? Slots[i] : null;
    }

    public static bool IsUniqueOrMythic(string token) => MatchesAnyLower(token, UniqueOrMythicLower, 87);

    /// <summary>
    /// Unlike MatchIndex, this applies no punctuation trimming, length floor or length window, and
    /// the threshold is 80 rather than 87.
    /// </summary>
    public static bool IsItemWord(string token) => Fuzz.Ratio(token.Trim().ToLowerInvariant(), "item") >= 80;

    public static bool IsPowerWord(string token) => Fuzz.Ratio(token.Trim().ToLowerInvariant(), "power") >= 80;
}
