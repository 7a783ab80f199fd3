/*
 * Specifies which earlier captures a section reshoot replaces. SectionReshoot.Begin takes the
 * items present when the reshoot starts, Committed records each new capture, and Superseded lists
 * the earlier items to drop. After Completed is set that is all of them; before it, only those
 * whose slot was refilled, and none in the unfinished equipment case shown.
 */
using D4BuildGenerator.Capture;
using D4BuildGenerator.Model;

namespace D4BuildGenerator.Tests;

public class SectionReshootTests
{
    /// <summary>
    /// Builds a skill capture with only an id and a slot, which is enough for slot matching.
    /// </summary>
    private static CapturedItem Skill(string id, SkillPosition position) => new() { Id = id, Section = CaptureSectionKind.Skills, SkillPosition = position };

    private readonly CapturedItem _old1 = Skill("old1", SkillPosition.Skill1);
    private readonly CapturedItem _old2 = Skill("old2", SkillPosition.Skill2);
    private readonly CapturedItem _new1 = Skill("new1", SkillPosition.Skill1);

    [Fact]
    public void Nothing_committed_replaces_nothing_and_a_completed_reshoot_replaces_everything_earlier()
    {
        var reshoot = SectionReshoot.Begin([_old1, _old2], CaptureSectionKind.Skills);
        // Before any commit nothing is replaced, so a reshoot that stops here keeps the old
        // section as it was.
        Assert.Empty(reshoot.Superseded([_old1, _old2]));

        reshoot.Committed(_new1);
        reshoot.Completed = true;

        // The new capture itself is not in the result.
        Assert.Equal([_old1, _old2], reshoot.Superseded([_old1, _old2, _new1]));
    }

    [Fact]
    public void An_unfinished_reshoot_replaces_only_the_slots_it_refilled_and_never_equipment()
    {
        var reshoot = SectionReshoot.Begin([_old1, _old2], CaptureSectionKind.Skills);
        reshoot.Committed(_new1);
        // Only Skill1 was refilled, so old2 stays.
        Assert.Equal([_old1], reshoot.Superseded([_old1, _old2, _new1]));

        var oldGear = new CapturedItem { Id = "g1", Section = CaptureSectionKind.Equipment, GearPosition = GearPosition.Helm };
        var newGear = new CapturedItem { Id = "g2", Section = CaptureSectionKind.Equipment, GearPosition = GearPosition.Helm };
        var gear = SectionReshoot.Begin([oldGear], CaptureSectionKind.Equipment);
        gear.Committed(newGear);
        // Even with the Helm slot refilled, the unfinished equipment reshoot replaces nothing.
        Assert.Empty(gear.Superseded([oldGear, newGear]));
    }

    [Fact]
    public void A_second_reshoot_counts_the_first_ones_items_as_earlier()
    {
        var first = SectionReshoot.Begin([_old1], CaptureSectionKind.Skills);
        first.Committed(_new1);
        var newer = Skill("newer1", SkillPosition.Skill1);

        // Passing the first reshoot makes new1 count as earlier, even though Begin only saw old1,
        // so newer replaces both Skill1 captures.
        var second = SectionReshoot.Begin([_old1], CaptureSectionKind.Skills, [first]);
        second.Committed(newer);

        Assert.Equal([_old1, _new1], second.Superseded([_old1, _new1, newer]));
    }
}
