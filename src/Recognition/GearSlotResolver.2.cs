/*
 * Assign gives every item a slot in three ordered passes. First, each item gets a body, ranged or
 * two-handed slot from fuzzy keyword matches on its normalized type and name, with a
 * canonical-name lookup as fallback. Next, rings and one-handed weapons are paired into
 * upper/lower and left/right. Last, duplicate slots are thinned out. Each pass overwrites what
 * earlier ones set, so the order decides the outcome.
 */
using D4BuildGenerator.Model;
using FuzzySharp;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// Assigns a character slot when the item itself contains enough evidence. Rings and
/// one-handed weapons are paired in name order; items without a clear slot, such as
/// two-handed weapons of unknown kind, remain unassigned so the user chooses the
/// destination explicitly.
/// </summary>
public static class GearSlotResolver
{
    public static void Assign(IReadOnlyCollection<CapturedItem> items)
    {
        // Every previous position is overwritten, so calling Assign again recomputes from scratch.
        foreach (var item in items)
            item.GearPosition = FixedPosition(item);
        AssignPair(items, IsRing,
            GearPosition.RingUpper, GearPosition.RingLower);
        // An item that matches both the ring and dual-wield predicates ends up with whatever this
        // later pass gives it.
        AssignPair(items, IsDualWield,
            GearPosition.DualWieldLeft, GearPosition.DualWieldRight);
        RemoveFixedSlotConflicts(items);
    }

    /// A fixed body slot can physically contain only one item, so keep the
    /// deterministic Name/Id-first copy and release the exact conflict.
    private static void RemoveFixedSlotConflicts(
        IEnumerable<CapturedItem> items)
    {
        // Only assigned positions are grouped; in each group the item first by case-insensitive
        // name, then ordinal Id, keeps the slot, e.g. "Helm a" beats "helm b".
        foreach (var group in items
            .Where(item => item.GearPosition != GearPosition.Unassigned)
            .GroupBy(item => item.GearPosition))
        {
            var ordered = group
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Id, StringComparer.Ordinal)
                .ToArray();
            for (var index = 1; index < ordered.Length; index++)
                ordered[index].GearPosition = GearPosition.Unassigned;
        }
    }

    /// <summary>
    /// Matching items are sorted like the conflict pass; e.g. rings "B", "a", "C" become "a" upper,
    /// "B" lower, and "C" unassigned.
    /// </summary>
    private static void AssignPair(
        IEnumerable<CapturedItem> items,
        Func<CapturedItem, bool> predicate,
        GearPosition first,
        GearPosition second)
    {
        var ordered = items
            .Where(predicate)
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .ToArray();
        if (ordered.Length > 0)
            ordered[0].GearPosition = first;
        if (ordered.Length > 1)
            ordered[1].GearPosition = second;
        for (var index = 2; index < ordered.Length; index++)
            ordered[index].GearPosition = GearPosition.Unassigned;
    }

    private static GearPosition FixedPosition(CapturedItem item)
    {
        var text = SearchText(item);
        // Checks run in this order and the first hit wins, so text containing both "helm" and
        // "boots" yields Helm.
        if (HasWord(text, "helm")) return GearPosition.Helm;
        if (HasWord(text, "chest")) return GearPosition.Chest;
        if (HasWord(text, "gloves")) return GearPosition.Gloves;
        if (HasWord(text, "pants")) return GearPosition.Pants;
        if (HasWord(text, "boots")) return GearPosition.Boots;
        if (HasWord(text, "amulet")) return GearPosition.Amulet;

        // Rings and one-handed weapons are left for the pairing passes to place.
        if (IsRing(item) || IsDualWield(item)) return GearPosition.Unassigned;
        if (RangedWeapons.Any(weapon => HasWord(text, weapon)))
            return GearPosition.Ranged;
        // Two-handed text needs a damage-type or weapon word too; bludgeoning is checked first,
        // and a bare "two handed" falls through to the name lookup.
        if (IsTwoHanded(text))
        {
            if (HasWord(text, "bludgeoning") || HasWord(text, "mace") ||
                HasWord(text, "hammer")) return GearPosition.TwoHandedBludgeoning;
            if (HasWord(text, "slashing") || HasWord(text, "sword") ||
                HasWord(text, "axe") || HasWord(text, "polearm") ||
                HasWord(text, "glaive")) return GearPosition.TwoHandedSlashing;
        }

        // The lookup maps no "Ring" or "Weapon" slot here; those are read by IsRing and
        // IsDualWield.
        return KnownSlot(item.Name) switch
        {
            "Helm" => GearPosition.Helm,
            "Chest" => GearPosition.Chest,
            "Gloves" => GearPosition.Gloves,
            "Pants" => GearPosition.Pants,
            "Boots" => GearPosition.Boots,
            "Amulet" => GearPosition.Amulet,
            "Ranged" => GearPosition.Ranged,
            _ => GearPosition.Unassigned,
        };
    }

    private static bool IsRing(CapturedItem item)
    {
        var text = SearchText(item);
        if (HasWord(text, "ring")) return true;
        // The name table is consulted only when the text holds no keyword at all, so a table entry
        // cannot override a word read from the item.
        return !HasAnyTextSignal(text) && KnownSlot(item.Name) == "Ring";
    }

    private static bool IsDualWield(CapturedItem item)
    {
        var text = SearchText(item);
        // These exact phrases are tested before the two-handed exclusion, so text containing both
        // "one handed" and "two handed" still counts as dual wield.
        if (Has(text, "dual wield") || Has(text, "dualwield") || Has(text, "one handed") ||
            Has(text, "onehanded"))
            return true;
        // Without this check, "two handed sword" would match "sword" in the one-handed list.
        if (IsTwoHanded(text)) return false;
        if (OneHandedWeapons.Any(weapon => HasWord(text, weapon)))
            return true;
        return !HasAnyTextSignal(text) && KnownSlot(item.Name) == "Weapon";
    }

    private static bool HasAnyTextSignal(string text) =>
        HasWord(text, "helm") || HasWord(text, "chest") || HasWord(text, "gloves") ||
        HasWord(text, "pants") || HasWord(text, "boots") || HasWord(text, "amulet") ||
        HasWord(text, "ring") || IsTwoHanded(text) || Has(text, "dual wield") ||
        Has(text, "dualwield") || Has(text, "one handed") || Has(text, "onehanded") ||
        OneHandedWeapons.Any(weapon => HasWord(text, weapon)) ||
        RangedWeapons.Any(weapon => HasWord(text, weapon));

    /// <summary>
    /// The last alternative needs the exact token "two" and a near match of "handed" anywhere in
    /// the text, not necessarily adjacent.
    /// </summary>
    private static bool IsTwoHanded(string text) =>
        Has(text, "two handed") || Has(text, "twohanded") ||
        (Has(text, "two") && HasWord(text, "handed"));

    private static string? KnownSlot(string name) =>
        NameCanonicalizer.TryGetSlot(name);

    private static string SearchText(CapturedItem item) =>
        Normalize(item.Type + " " + item.Name);

    /// <summary>
    /// Letters and digits become lowercase, any other character a space, and runs of spaces
    /// collapse; previousSpace starting true drops leading spaces, e.g. "Two-Handed  Axe!" becomes
    /// "two handed axe". The output is never longer than the input, so either buffer fits.
    /// </summary>
    private static string Normalize(string value)
    {
        Span<char> chars = value.Length <= 512
            ? stackalloc char[512]
            : new char[value.Length];
        var count = 0;
        var previousSpace = true;
        foreach (var raw in value)
        {
            var character = char.IsLetterOrDigit(raw)
                ? char.ToLowerInvariant(raw)
                : ' ';
            if (character == ' ' && previousSpace) continue;
            chars[count++] = character;
            previousSpace = character == ' ';
        }

        return new string(chars[..count]).Trim();
    }

    /// <summary>
    /// Space padding limits matches to whole tokens with no fuzziness, so "ring" is not found
    /// inside "bring".
    /// </summary>
    private static bool Has(string normalizedText, string phrase) =>
        (" " + normalizedText + " ").Contains(" " + phrase + " ", StringComparison.Ordinal);

    /// <summary>
    /// A token matches when its length is within 2 of the word and its Fuzz.Ratio is at least the
    /// minimum, e.g. "helms" against "helm" scores about 89 and matches.
    /// </summary>
    private static bool HasWord(
        string normalizedText,
        string word,
        int minScore = 85)
    {
        foreach (var token in normalizedText.Split(
            ' ',
            StringSplitOptions.RemoveEmptyEntries))
        {
            if (Math.Abs(token.Length - word.Length) <= 2 &&
                Fuzz.Ratio(token, word) >= minScore)
                return true;
        }

        return false;
    }

    /// <summary>
    /// "sword", "axe" and "mace" also signal two-handed kinds, which is why the two-handed test
    /// precedes this list in IsDualWield.
    /// </summary>
    private static readonly string[] OneHandedWeapons =
        ["sword", "axe", "mace", "dagger"];
    private static readonly string[] RangedWeapons = ["bow", "crossbow"];
}
