namespace D4BuildGenerator.Model;

public enum SkillPosition
{
    /// <summary>
    /// Unassigned is the default value (0), and replay treats it as having no recorded slot.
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
