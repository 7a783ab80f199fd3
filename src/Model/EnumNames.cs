/*
 * Names the capture sections and each section's slots; a position left at Unassigned marks a
 * capture with no recorded slot, which replay leaves out.
 */
namespace D4BuildGenerator.Model;

public enum SkillPosition
{
    /// <summary>
    /// With a logged hover, a skill capture still here is reported as having no recorded slot.
    /// </summary>
    Unassigned,
    Skill1,
    Skill2,
    Skill3,
    Skill4,
    Skill5,
    Skill6
}

public enum ParagonPosition
{
    Unassigned,
    StartingNode,
    Board1,
    Board2,
    Board3,
    Board4
}

/// <summary>
/// A reshoot supersedes Equipment per item but the other sections per slot.
/// </summary>
public enum CaptureSectionKind
{
    Equipment,
    Skills,
    Paragon,
    Talisman
}

public enum TalismanPosition
{
    Unassigned,
    Seal,
    Charm1,
    Charm2,
    Charm3,
    Charm4,
    Charm5,
    Charm6
}

public enum GearPosition
{
    Unassigned,
    Helm,
    Chest,
    Gloves,
    Pants,
    Boots,
    Amulet,
    RingUpper,
    RingLower,
    TwoHandedBludgeoning,
    DualWieldLeft,
    DualWieldRight,
    TwoHandedSlashing,
    Ranged,
    MainHand,
    OffHand
}

/// <summary>
/// The gear class whose weapon slots the equipment tab shows. Barbarian is the default (0).
/// </summary>
public enum CharacterClass
{
    Barbarian,
    Warlock
}
