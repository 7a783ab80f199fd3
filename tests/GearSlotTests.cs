/*
 * Checks how GearSlotResolver turns an item's type text and class into a gear position, and how
 * NameCanonicalizer matches unique names. These tests expect that, where several items fit one
 * slot, the name earlier in alphabetical order gets it and extra copies stay Unassigned. A catalog
 * of unique names supplies the slot only when the type text names none.
 */
using D4BuildGenerator.Model;
using D4BuildGenerator.Recognition;

namespace D4BuildGenerator.Tests;

public class GearSlotTests
{
    private static CapturedItem Item(string name, string type, CaptureSectionKind section = CaptureSectionKind.Equipment)
        => new() { Name = name, Type = type, Section = section };

    private static Dictionary<string, GearPosition> Assign(CharacterClass gearClass, params CapturedItem[] items)
    {
        GearSlotResolver.Assign(items, gearClass);
        // Results are keyed by name, so the names in one call must differ or ToDictionary throws.
        return items.ToDictionary(i => i.Name, i => i.GearPosition);
    }

    [Fact]
    public void Assigns_fixed_slots_pairs_off_hands_and_two_handed_kinds()
    {
        // Three rings compete for two ring slots, and two one-handed weapons pair into dual wield
        // for the Barbarian.
        var slots = Assign(CharacterClass.Barbarian,
            Item("Crown", "Legendary Helm"), Item("Cuirass", "Rare Chest Armor"), Item("Grips", "Magic Gloves"),
            Item("Zeta Band", "Legendary Ring"), Item("Alpha Loop", "Rare Ring"), Item("Omega Circle", "Rare Ring"),
            Item("Second Edge", "Legendary Sword"), Item("First Edge", "Rare Axe"),
            Item("Bulwark", "Legendary Shield"), Item("Crusher", "Legendary Two-Handed Mace"),
            Item("Reaver", "Rare Two-Handed Axe"), Item("Longshot", "Rare Bow"));

        Assert.Equal(GearPosition.Helm, slots["Crown"]);
        Assert.Equal(GearPosition.Chest, slots["Cuirass"]);
        Assert.Equal(GearPosition.Gloves, slots["Grips"]);
        Assert.Equal(GearPosition.RingUpper, slots["Alpha Loop"]);
        Assert.Equal(GearPosition.RingLower, slots["Omega Circle"]);
        Assert.Equal(GearPosition.Unassigned, slots["Zeta Band"]);
        Assert.Equal(GearPosition.DualWieldLeft, slots["First Edge"]);
        Assert.Equal(GearPosition.DualWieldRight, slots["Second Edge"]);
        Assert.Equal(GearPosition.OffHand, slots["Bulwark"]);
        // Two-handed types split by weapon kind: a mace goes to bludgeoning, an axe to slashing,
        // and a bow to ranged.
        Assert.Equal(GearPosition.TwoHandedBludgeoning, slots["Crusher"]);
        Assert.Equal(GearPosition.TwoHandedSlashing, slots["Reaver"]);
        Assert.Equal(GearPosition.Ranged, slots["Longshot"]);
    }

    [Fact]
    public void Duplicates_of_one_slot_leave_a_single_holder_and_other_sections_stay_out()
    {
        var skill = Item("Helm Splitter", "Skill", CaptureSectionKind.Skills);
        var slots = Assign(CharacterClass.Barbarian, Item("Beta Helm", "Rare Helm"), Item("Alpha Helm", "Rare Helm"), skill);

        // Beta Helm is listed first, yet Alpha Helm gets the slot.
        Assert.Equal(GearPosition.Helm, slots["Alpha Helm"]);
        Assert.Equal(GearPosition.Unassigned, slots["Beta Helm"]);
        // An item from a non-equipment section is never given a gear position.
        Assert.Equal(GearPosition.Unassigned, skill.GearPosition);
    }

    [Fact]
    public void Warlock_weapons_go_to_main_hand()
    {
        var slots = Assign(CharacterClass.Warlock, Item("Edge", "Legendary Sword"), Item("Crown", "Legendary Helm"));

        // For the Warlock a one-handed sword goes to main hand, not to a dual-wield slot.
        Assert.Equal(GearPosition.MainHand, slots["Edge"]);
        Assert.Equal(GearPosition.Helm, slots["Crown"]);
    }

    [Fact]
    public void The_catalog_decides_only_when_the_text_names_no_slot()
    {
        var slots = Assign(CharacterClass.Barbarian,
            Item("Harlequin Crest", "Mythic Unique"), Item("Tal Rasha's Iridescent Loop", "Unique"),
            Item("X'Fal's Corroded Signet", "Unique Amulet"));

        Assert.Equal(GearPosition.Helm, slots["Harlequin Crest"]);
        Assert.Equal(GearPosition.RingUpper, slots["Tal Rasha's Iridescent Loop"]);
        Assert.Equal(GearPosition.Amulet, slots["X'Fal's Corroded Signet"]);
    }

    [Fact]
    public void Unique_names_snap_to_the_catalog_and_far_ones_stay_as_read()
    {
        // A misread name close to a catalog entry snaps to it and takes that entry's slot. A name
        // far from every entry comes back as read, with no slot.
        Assert.Equal("Harlequin Crest", NameCanonicalizer.Canonicalize("Harlequim Crcst"));
        Assert.Equal("Helm", NameCanonicalizer.TryGetSlot("Harlequim Crcst"));
        Assert.Equal("Quiet Evening Stroll", NameCanonicalizer.Canonicalize("Quiet Evening Stroll"));
        Assert.Null(NameCanonicalizer.TryGetSlot("Quiet Evening Stroll"));
        // AppliesTo is true here for type text containing "Unique" and false for "Legendary Helm".
        Assert.True(NameCanonicalizer.AppliesTo("Mythic Unique Helm"));
        Assert.True(NameCanonicalizer.AppliesTo("Unique Ring"));
        Assert.False(NameCanonicalizer.AppliesTo("Legendary Helm"));
    }
}
