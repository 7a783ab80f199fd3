/*
 * Assigns each Equipment-section capture a gear slot by fuzzy-matching words in its normalized
 * type and name text, and falls back to the item-name catalog only when the text gives no clue.
 * The slot is written into each item's GearPosition. Assign sets fixed slots first and leaves
 * rings and one-handed weapons Unassigned, then pairs those two families by sorted name and Id.
 * Last, it clears every duplicate claim on one slot except the first in that same order.
 */
using D4BuildGenerator.Model;

namespace D4BuildGenerator.Recognition;

/// <summary>
/// Infers Equipment-tab tooltip slots without clicking each item. OCR text
/// supplies the slot clue when it contains one, with the known item
/// catalog as a name-only fallback.
/// </summary>
public static class GearSlotResolver
{
    private static readonly string[] OneHandedWeapons =
        ["sword", "axe", "mace", "dagger", "flail"];
    private static readonly string[] RangedWeapons = ["bow", "crossbow"];
    private static readonly string[] OffHandWords = ["focus", "totem", "shield", "offhand"];

    /// <summary>
    /// Rings and one-handed weapons are inherently two-slot families; each
    /// pair is assigned deterministically by name. Warlocks
    /// instead use only Main Hand: their two one-handed main slots collapse
    /// to one, while a two-handed grip may occupy that same slot.
    /// </summary>
    public static void Assign(
        IReadOnlyCollection<CapturedItem> items,
        CharacterClass gearClass = CharacterClass.Barbarian)
    {
        // Materialized once so the passes below all mutate and re-read the same item objects.
        var equipment = items
            .Where(item => item.Section == CaptureSectionKind.Equipment)
            .ToArray();
        foreach (var item in equipment)
            item.GearPosition = FixedPosition(item, gearClass);

        AssignPair(equipment, IsRing, GearPosition.RingUpper, GearPosition.RingLower);
        if (gearClass != CharacterClass.Warlock)
        {
            AssignPair(equipment, IsDualWield,
                GearPosition.DualWieldLeft, GearPosition.DualWieldRight);
        }
        // Runs last, so for Warlocks a one-handed and a two-handed weapon that both took MainHand
        // end with only one holding it.
        RemoveFixedSlotConflicts(equipment);
    }

    private static void RemoveFixedSlotConflicts(IEnumerable<CapturedItem> items)
    {
        // Unassigned items are left out, so any number of them may share that value.
        var fixedGroups = items
            .Where(static item => item.GearPosition != GearPosition.Unassigned)
            .GroupBy(static item => item.GearPosition);

        foreach (var group in fixedGroups)
        {
            var conflicts = group
                .OrderBy(static item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(static item => item.Id, StringComparer.Ordinal)
                .ToArray();

            // Index 0 keeps the slot; the ordering by name, then Id, makes the winner the same on
            // every run.
            for (var i = 1; i < conflicts.Length; i++)
            {
                conflicts[i].GearPosition = GearPosition.Unassigned;
            }
        }
    }

    private static void AssignPair(
        IEnumerable<CapturedItem> items,
        Func<CapturedItem, bool> predicate,
        GearPosition first,
        GearPosition second)
    {
        // With three rings "Band", "Loop", "Signet", the "Band" becomes RingUpper, the "Loop"
        // RingLower, and the "Signet" is left Unassigned.
        var pair = items
            .Where(predicate)
            .OrderBy(static item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static item => item.Id, StringComparer.Ordinal)
            .ToArray();

        if (pair.Length > 0) pair[0].GearPosition = first;
        if (pair.Length > 1) pair[1].GearPosition = second;
        for (var i = 2; i < pair.Length; i++)
            pair[i].GearPosition = GearPosition.Unassigned;
    }

    private static GearPosition FixedPosition(CapturedItem item, CharacterClass gearClass)
    {
        var text = SearchText(item);

        // The checks run in order and the first hit wins. Off-hand words are tested before rings
        // and weapons, so a shield never reaches the pairing step.
        if (HasWord(text, "helm")) return GearPosition.Helm;
        if (HasWord(text, "chest")) return GearPosition.Chest;
        if (HasWord(text, "gloves")) return GearPosition.Gloves;
        if (HasWord(text, "pants")) return GearPosition.Pants;
        if (HasWord(text, "boots")) return GearPosition.Boots;
        if (HasWord(text, "amulet")) return GearPosition.Amulet;
        if (IsOffHand(text)) return GearPosition.OffHand;
        // Rings and one-handed weapons return Unassigned here because AssignPair sets their slot
        // afterwards.
        if (IsRing(item)) return GearPosition.Unassigned;
        if (gearClass == CharacterClass.Warlock
            && (IsDualWield(item) || IsTwoHanded(text)))
            return GearPosition.MainHand;
        if (IsDualWield(item)) return GearPosition.Unassigned;
        if (RangedWeapons.Any(weapon => HasWord(text, weapon))) return GearPosition.Ranged;

        // A two-handed item with no damage-type or weapon word falls through to the catalog
        // lookup.
        if (IsTwoHanded(text))
        {
            if (HasWord(text, "bludgeoning") || HasWord(text, "mace") || HasWord(text, "hammer"))
                return GearPosition.TwoHandedBludgeoning;
            if (HasWord(text, "slashing") || HasWord(text, "sword") || HasWord(text, "axe")
                || HasWord(text, "polearm") || HasWord(text, "glaive"))
                return GearPosition.TwoHandedSlashing;
        }

        // The catalog's "Ring" and "Weapon" slots are not mapped here, because IsRing and
        // IsDualWield already handle those families.
        return KnownSlot(item.Name) switch
        {
            "Helm" => GearPosition.Helm,
            "Chest" => GearPosition.Chest,
            "Gloves" => GearPosition.Gloves,
            "Pants" => GearPosition.Pants,
            "Boots" => GearPosition.Boots,
            "Amulet" => GearPosition.Amulet,
            "Ranged" => GearPosition.Ranged,
            "OffHand" => GearPosition.OffHand,
            _ => GearPosition.Unassigned,
        };
    }

    private static bool IsRing(CapturedItem item)
    {
        var text = SearchText(item);
        if (HasWord(text, "ring")) return true;
        // The catalog is consulted only when the text has no slot signal, so OCR wording always
        // wins over the name lookup.
        return !HasAnyTextSignal(text) && KnownSlot(item.Name) == "Ring";
    }

    private static bool IsOffHand(string text)
        => Has(text, "off hand") || OffHandWords.Any(word => HasWord(text, word));

    private static bool IsDualWield(CapturedItem item)
    {
        var text = SearchText(item);
        if (IsOffHand(text)) return false;
        if (Has(text, "dual wield") || Has(text, "dualwield")
            || Has(text, "one handed") || Has(text, "onehanded")) return true;
        // This check comes after the explicit one-handed phrases but before the weapon nouns, so
        // "Two-Handed Sword" is not counted as a dual-wield weapon.
        if (IsTwoHanded(text)) return false;
        if (OneHandedWeapons.Any(weapon => HasWord(text, weapon))) return true;
        return !HasAnyTextSignal(text) && KnownSlot(item.Name) == "Weapon";
    }

    private static bool HasAnyTextSignal(string text)
        => HasWord(text, "helm") || HasWord(text, "chest") || HasWord(text, "gloves")
            || HasWord(text, "pants") || HasWord(text, "boots") || HasWord(text, "amulet")
            || HasWord(text, "ring") || IsTwoHanded(text)
            || Has(text, "dual wield") || Has(text, "dualwield")
            || Has(text, "one handed") || Has(text, "onehanded")
            || OneHandedWeapons.Any(weapon => HasWord(text, weapon))
            || RangedWeapons.Any(weapon => HasWord(text, weapon))
            || IsOffHand(text);

    private static bool IsTwoHanded(string text)
        => Has(text, "two handed") || Has(text, "twohanded")
            || (Has(text, "two") && HasWord(text, "handed"));

    /// <summary>The known-item catalog's slot for a tooltip name, or null.</summary>
    private static string? KnownSlot(string name) => NameCanonicalizer.TryGetSlot(name);

    private static string SearchText(CapturedItem item)
        => Normalize($"{item.Type} {item.Name}");

    private static string Normalize(string value)
    {
        // The output is never longer than the input, so a 512-char stack buffer is enough for
        // short text; longer text gets a heap array.
        Span<char> chars = value.Length <= 512
            ? stackalloc char[512]
            : new char[value.Length];
        var length = 0;
        // Starting as true drops leading separators, runs of separators collapse to one space, and
        // Trim removes a trailing space. For example, "Two-Handed  Sword!" becomes "two handed
        // sword".
        var previousWasSpace = true;

        foreach (var source in value)
        {
            var mapped = char.IsLetterOrDigit(source) ? char.ToLowerInvariant(source) : ' ';
            if (mapped == ' ' && previousWasSpace) continue;
            chars[length++] = mapped;
            previousWasSpace = mapped == ' ';
        }

        return new string(chars[..length]).Trim();
    }

    /// <summary>
    /// Padding both strings with spaces makes this an exact whole-word phrase match, with no
    /// fuzziness.
    /// </summary>
    private static bool Has(string normalizedText, string phrase)
        => (" " + normalizedText + " ").Contains(" " + phrase + " ", StringComparison.Ordinal);

    private static bool HasWord(string normalizedText, string word, int minScore = 85)
    {
        foreach (var token in normalizedText.Split(
            ' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // The length gate rejects tokens that differ in length by more than two before any
            // scoring is done, so "earrings" can never match "ring".
            if (Math.Abs(token.Length - word.Length) <= 2
                && FuzzySharp.Fuzz.Ratio(token, word) >= minScore)
            {
                return true;
            }
        }

        return false;
    }
}
