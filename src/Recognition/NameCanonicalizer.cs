/*
 * Snaps OCR-read names to a list of name/slot pairs by fuzzy token-set matching. The list is read
 * from Config/uniques.json under the application base directory on first use. A missing file or
 * any parse failure yields an empty list. With an empty list, Canonicalize returns its input and
 * TryGetSlot returns null.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using FuzzySharp;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// Snaps OCR-read unique item names to the bundled name set and looks up their slots.
/// </summary>
public static class NameCanonicalizer
{
    private const int MatchThreshold = 82;

    /// <summary>
    /// Lazy defers reading the file until the first Canonicalize or TryGetSlot call, then reuses
    /// the loaded list for every later call.
    /// </summary>
    private static readonly Lazy<List<(string Name, string? Slot)>> Known = new(Load);

    private static List<(string Name, string? Slot)> Load()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Config", "uniques.json");
            if (!File.Exists(path)) return [];
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // Entries without a non-blank name are dropped. Distinct removes only exact
            // name-and-slot duplicates, so one name listed with two different slots stays as two
            // entries.
            return doc.RootElement.EnumerateArray()
                .Select(e => (Name: e.TryGetProperty("name", out var n) ? n.GetString() : null,
                              Slot: e.TryGetProperty("slot", out var s) ? s.GetString() : null))
                .Where(entry => !string.IsNullOrWhiteSpace(entry.Name))
                .Select(entry => (entry.Name!, entry.Slot))
                .Distinct()
                .ToList();
        }
        catch { return []; }
    }

    /// <summary>
    /// The type line is split on spaces and qualifies if any single token fuzzily reads as Unique
    /// or Mythic, e.g. "Unique Helm".
    /// </summary>
    public static bool AppliesTo(string type) => type.Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(ItemVocab.IsUniqueOrMythic);

    public static string Canonicalize(string ocrName)
    {
        if (string.IsNullOrWhiteSpace(ocrName) || Known.Value.Count == 0)
            return ocrName;
        var lower = ocrName.ToLowerInvariant();
        var best = ocrName;
        var bestScore = 0;
        foreach (var (name, _) in Known.Value)
        {
            // TokenSetRatio compares word sets, so extra or reordered words in the OCR read cost
            // less than they would with a plain ratio.
            var score = Fuzz.TokenSetRatio(lower, name.ToLowerInvariant());
            if (score > bestScore)
            {
                bestScore = score;
                best = name;
            }
        }
        // Below the threshold of 82, the raw OCR text comes back unchanged. When scores tie, the
        // first name in file order is kept.
        return bestScore < MatchThreshold ? ocrName : best;
    }

    public static string? TryGetSlot(string ocrName)
    {
        if (string.IsNullOrWhiteSpace(ocrName))
            return null;
        var lower = ocrName.ToLowerInvariant();
        string? best = null;
        var bestScore = 0;
        foreach (var (name, slot) in Known.Value)
        {
            // Only named entries that carry a slot are scored here, so the winning name can differ
            // from the one Canonicalize picks.
            if (string.IsNullOrEmpty(slot))
                continue;
            var score = Fuzz.TokenSetRatio(lower, name.ToLowerInvariant());
            if (score > bestScore)
            {
                bestScore = score;
                best = slot;
            }
        }
        return bestScore < MatchThreshold ? null : best;
    }
}
