/*
 * Checks the capture model's parts: the gate that decides when a drained queue finishes a capture,
 * the capture-everything plan, and hover pairing in a paragon row. It also covers
 * index-to-position and label mapping, section file prefixes, capture plan factories, an item's
 * slot names and meta line, and property-change notifications.
 */
using System.ComponentModel;
using System.Drawing;
using D4BuildGenerator.Capture;
using D4BuildGenerator.Model;

namespace D4BuildGenerator.Tests;

public class CaptureModelTests
{
    [Fact]
    public void A_drain_during_a_run_fires_once_at_the_last_run_end()
    {
        var gate = new CaptureFinalizationGate();
        // A drain with no run in progress fires at once. A run ending with nothing held back does
        // not fire.
        Assert.True(gate.QueueDrained(runInProgress: false));
        Assert.False(gate.RunFinished(queueIsBusy: false, anotherRunInProgress: false));

        // A drain during a run is held back. It fires only at the first run end that finds the
        // queue idle and no other run going, and only once.
        Assert.False(gate.QueueDrained(runInProgress: true));
        Assert.False(gate.RunFinished(queueIsBusy: false, anotherRunInProgress: true));
        Assert.False(gate.RunFinished(queueIsBusy: true, anotherRunInProgress: false));
        Assert.True(gate.RunFinished(queueIsBusy: false, anotherRunInProgress: false));
        Assert.False(gate.RunFinished(queueIsBusy: false, anotherRunInProgress: false));
    }

    [Fact]
    public void Capture_everything_plans_the_recorded_legs_and_names_the_skipped()
    {
        // Each leg is a key, a name and whether it is recorded. Recorded legs join with arrows in
        // order; skipped legs are listed with their keys.
        var plan = new CaptureEverythingPlan(
        [
            new("F1", "Equipment", true), new("F2", "Skills", false),
            new("F3", "Paragon", true), new("F4", "Talisman", false),
        ]);

        Assert.False(plan.IsEmpty);
        Assert.Equal("Equipment -> Paragon", plan.PlannedSummary);
        Assert.Equal("Skills (F2), Talisman (F4)", plan.SkippedSummary);
        // A plan with no recorded leg is empty.
        Assert.True(new CaptureEverythingPlan([new("F2", "Skills", false)]).IsEmpty);
    }

    [Fact]
    public void A_paragon_row_reads_node_and_glyph_pairs_up_to_five_columns()
    {
        // Hovers alternate node then glyph in each column. Seven points make four columns, and the
        // fourth column has only a node (point 6), so Glyph(3) is null. Glyph(2) is point 5.
        // Twelve points are capped at five columns, which is ten hovers.
        var seven = new ParagonRow([.. Enumerable.Range(0, 7).Select(i => new Point(i, i))]);
        var twelve = new ParagonRow([.. Enumerable.Range(0, 12).Select(i => new Point(i, i))]);

        Assert.Equal((4, 7, 4), (seven.ColumnCount, seven.HoverCount, seven.PictureCount));
        Assert.Equal(new Point(6, 6), seven.Node(3));
        Assert.Null(seven.Glyph(3));
        Assert.Equal(new Point(5, 5), seven.Glyph(2));
        Assert.Equal((5, 10), (twelve.ColumnCount, twelve.HoverCount));
    }

    [Fact]
    public void Positions_map_indexes_to_slots_and_labels()
    {
        Assert.Equal(SkillPosition.Skill1, SkillPositions.At(0));
        Assert.Equal(SkillPosition.Skill6, SkillPositions.At(5));
        // An index past the last slot, or a negative one, maps to Unassigned.
        Assert.Equal(SkillPosition.Unassigned, SkillPositions.At(6));
        Assert.Equal(ParagonPosition.StartingNode, ParagonPositions.At(0));
        Assert.Equal(ParagonPosition.Unassigned, ParagonPositions.At(5));
        Assert.Equal(TalismanPosition.Seal, TalismanPositions.At(0));
        Assert.Equal(TalismanPosition.Unassigned, TalismanPositions.At(-1));
        Assert.Equal(["Skill 4", "Paragon starting node", "Paragon board 2", "Talisman seal", "Charm 6", "Unassigned talisman socket"],
            [SkillPositions.Label(SkillPosition.Skill4), ParagonPositions.Label(ParagonPosition.StartingNode), ParagonPositions.Label(ParagonPosition.Board2),
             TalismanPositions.Label(TalismanPosition.Seal), TalismanPositions.Label(TalismanPosition.Charm6), TalismanPositions.Label(TalismanPosition.Unassigned)]);
        Assert.Equal(("paragon-", "talisman"), (SectionFiles.Prefix(CaptureSectionKind.Paragon), SectionFiles.Stem(CaptureSectionKind.Talisman)));
        // A section kind outside the enum's names falls back to the "item-" prefix.
        Assert.Equal("item-", SectionFiles.Prefix((CaptureSectionKind)42));
    }

    [Fact]
    public void Capture_plans_carry_their_section_and_positions()
    {
        var talisman = CapturePlan.Talisman(TalismanPosition.Charm2, new Point(4, 5));
        var paragon = CapturePlan.Paragon(ParagonPosition.Board1, new Point(1, 1), new Point(2, 2));

        // Each factory sets only its own section's position, leaving the others Unassigned. A
        // talisman plan has no glyph hover, while a paragon plan keeps its second point as one.
        Assert.Equal((CaptureSectionKind.Talisman, TalismanPosition.Charm2, SkillPosition.Unassigned, (Point?)null),
            (talisman.Section, talisman.TalismanPosition, talisman.SkillPosition, talisman.GlyphHover));
        Assert.Equal((CaptureSectionKind.Paragon, ParagonPosition.Board1, (Point?)new Point(2, 2)), (paragon.Section, paragon.ParagonPosition, paragon.GlyphHover));
        Assert.Equal(CaptureSectionKind.Skills, CapturePlan.Skill(SkillPosition.Skill1, Point.Empty).Section);
    }

    [Fact]
    public void A_captured_item_names_its_slot_per_section_and_summarises_merges()
    {
        var gear = new CapturedItem { Section = CaptureSectionKind.Equipment, GearPosition = GearPosition.RingLower, Id = "ab12", ImageFile = "x.png", MergedOverlapHeight = 40, SecondaryImageFile = "y.png", Detection = "ocr", OcrConfidence = 87 };
        var skill = new CapturedItem { Section = CaptureSectionKind.Skills, SkillPosition = SkillPosition.Skill2 };
        var charm = new CapturedItem { Section = CaptureSectionKind.Talisman, TalismanPosition = TalismanPosition.Charm1, SecondaryImageFile = "b.png", Id = "c", ImageFile = "a.png" };

        Assert.Equal(("RingLower", "Lower Ring"), (gear.SlotKey, gear.SlotLabel));
        Assert.Equal(("Skill2", "Skill 2"), (skill.SlotKey, skill.SlotLabel));
        Assert.Equal(("Charm1", "Charm 1"), (charm.SlotKey, charm.SlotLabel));
        // Meta joins its parts with " · ". A stored overlap shows as two merged views with the
        // pixel count, and the detection name and OCR percentage come last.
        Assert.StartsWith("ID ab12 · x.png · merged 2 views (40px overlap) · ", gear.Meta);
        Assert.EndsWith(" · ocr · OCR 87%", gear.Meta);
        // A second image with no overlap height shows as "+ second view".
        Assert.StartsWith("ID c · a.png + second view · ", charm.Meta);
    }

    [Fact]
    public void Changing_the_gear_position_notifies_it_and_both_labels_once()
    {
        var item = new CapturedItem();
        var changed = new List<string?>();
        item.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // Setting the same value again raises nothing. The first change raises the position and
        // then both labels.
        item.GearPosition = GearPosition.Helm;
        item.GearPosition = GearPosition.Helm;

        Assert.Equal([nameof(CapturedItem.GearPosition), nameof(CapturedItem.GearPositionLabel), nameof(CapturedItem.SlotLabel)], changed);
    }
}
