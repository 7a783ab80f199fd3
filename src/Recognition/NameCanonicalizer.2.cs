using System.IO;
using System.Text.Json;
using FuzzySharp;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// Corrects an OCR'd item name against the known-unique list, so a small OCR error (e.g. a dropped
/// apostrophe) still resolves to the canonical name.
/// </summary>
public static class NameCanonicalizer
{
    /// <summary>Known (name, slot) pairs from the unique catalog. Slot may be missing for some rows.</summary>
    private static readonly Lazy<List<(string Name, string Slot)>> Known = new(Load);

    /// <summary>
    /// Any failure, such as a non-array root making EnumerateArray throw, yields an empty list.
    /// Lazy then caches that list, so the file is read at most once.
    /// </summary>
    private static List<(string Name, string Slot)> Load()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Config", "uniques.json");
            if (!File.Exists(path)) return [];
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Rows with a blank name are dropped. Distinct removes only exact (name, slot)
            // duplicates, so one name with two slots stays as two rows.
            return doc.RootElement.EnumerateArray()
                .Select(e => (Name: e.TryGetProperty("name", out var n) ? n.GetString() : null,
                              Slot: e.TryGetProperty("slot", out var s) ? s.GetString() : null))
                .Where(r => !string.IsNullOrWhiteSpace(r.Name))
                .Select(r => (r.Name!, r.Slot!))
                .Distinct()
                .ToList();
        }
        catch { return []; }
    }

    /// <summary>Minimum token-set score for treating an OCR string as a match for a known unique name.</summary>
    private const int MatchThreshold = 82;

    /// <summary>True when the rarity word means this item could plausibly be a named unique (Unique or
    /// Mythic).</summary>
    public static bool AppliesTo(string type)
        => type.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(ItemVocab.IsUniqueOrMythic);

    /// <summary>Best known-unique name for <paramref name="ocrName" />, or <i>
    /// <paramref name="ocrName" /></i> unchanged when nothing reaches <see cref="MatchThreshold" />. Uses
    /// <see cref="Fuzz.TokenSetRatio" /> so repeated tokens / word-order jitter can still hit one catalog
    /// name.</summary>
    public static string Canonicalize(string ocrName)
    {
        // Blank input or an empty catalog returns the input unchanged.
        if (string.IsNullOrWhiteSpace(ocrName) || Known.Value.Count == 0)
            return ocrName;

        var q = ocrName.ToLowerInvariant();
        var bestName = ocrName;
        var bestScore = 0;
        foreach (var (name, _) in Known.Value)
        {
            var n = name.ToLowerInvariant();
            var score = Fuzz.TokenSetRatio(q, n);
            // Strict > keeps the earliest catalog row when scores tie.
            if (score > bestScore) { bestScore = score; bestName = name; }
        }

        // A best score of 81 returns ocrName untouched; 82 or more returns the catalog spelling.
        return bestScore >= MatchThreshold ? bestName : ocrName;
    }

    /// <summary>The catalog slot for the best-matching known unique (same matcher as <see cref="Canonicalize"/>),
    /// or <c>null</c> when nothing clears <see cref="MatchThreshold"/>. Lets a card anchored on the unique
    /// <i>name</i> still recover the item's slot when the location line is missing or unreadable.</summary>
    public static string? TryGetSlot(string ocrName)
    {
        if (string.IsNullOrWhiteSpace(ocrName) || Known.Value.Count == 0)
            return null;

        var q = ocrName.ToLowerInvariant();
        string? bestSlot = null;
        var bestScore = 0;
        foreach (var (name, slot) in Known.Value)
        {
            // Rows without a slot are skipped, so the winning row here can differ from the name
            // Canonicalize picks.
            if (string.IsNullOrEmpty(slot)) continue;
            var n = name.ToLowerInvariant();
            var score = Fuzz.TokenSetRatio(q, n);
            if (score > bestScore) { bestScore = score; bestSlot = slot; }
        }

        return bestScore >= MatchThreshold ? bestSlot : null;
    }
}
