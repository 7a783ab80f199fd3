/*
 * Drives the text-based recognition rules with hand-built OCR words instead of real images.
 * ItemRegionDetector and ParagonRegionDetector choose a crop or fall back to the full frame,
 * giving their reason in Method. ItemInfoExtractor turns word lines into a name and a type line,
 * and ImagePrep binarises pixels for OCR. Line lays words out on a 12-pixel-per-character grid so
 * positions and sizes are predictable.
 */
using System.Drawing;
using D4BuildGenerator.Ocr;
using D4BuildGenerator.Recognition;

namespace D4BuildGenerator.Tests;

public class RecognitionRulesTests
{
    private static readonly Size Frame = new(1920, 1080);

    // One line of words laid left to right from (x, y), 20 px tall.
    private static IEnumerable<OcrWord> Line(string text, int x, int y, float confidence = 95)
    {
        foreach (var word in text.Split(' '))
        {
            // Each word is 12 px per character wide with 10 px between words; for example, "Unique
            // Helm" at x 800 gives boxes at x 800 (72 wide) and x 882 (48 wide).
            yield return new OcrWord(word, confidence, new Rectangle(x, y, word.Length * 12, 20));
            x += word.Length * 12 + 10;
        }
    }

    [Fact]
    public void The_item_detector_anchors_on_item_words_and_falls_back_to_the_full_frame()
    {
        OcrWord[] tooltip = [.. Line("Harlequin Crest", 800, 300), .. Line("Unique Helm", 800, 326), .. Line("800 Item Power", 800, 352)];
        OcrWord[] elsewhere = [.. Line("Character Stats", 1500, 80)];

        var found = ItemRegionDetector.Detect(Frame, [.. tooltip, .. elsewhere]);

        Assert.Equal("ocr-cluster (7 words)", found.Method);
        Assert.True(found.Bounds.Contains(RectUtil.Union(tooltip.Select(w => w.Box))) && !found.Bounds.Contains(1500, 80));
        // The test expects punctuation-only words and a word at confidence 20 to leave no readable
        // text.
        Assert.Equal("full-frame (no readable text)", ItemRegionDetector.Detect(Frame, [.. Line("-- ::", 10, 10), .. Line("Unique", 10, 50, confidence: 20)]).Method);
        // Readable text with slot words but no item anchor falls back with a different reason.
        Assert.Equal("full-frame (no item text found)", ItemRegionDetector.Detect(Frame, [.. elsewhere, .. Line("Helm Gloves Boots", 300, 300)]).Method);
    }

    [Fact]
    public void The_extractor_reads_the_name_above_the_rarity_line_with_its_slot()
    {
        // The upper-case name comes back in title case, and the slot line under the rarity line
        // joins the rarity to form the type.
        var info = ItemInfoExtractor.Extract([.. Line("HARLEQUIN CREST", 800, 300), .. Line("Mythic Unique", 800, 326), .. Line("Helm", 800, 352), .. Line("800 Item Power", 800, 378)]);

        Assert.Equal(new ItemInfo("Harlequin Crest", "Mythic Unique Helm"), info);
    }

    [Fact]
    public void Without_a_rarity_word_the_item_power_line_or_the_first_line_decides()
    {
        // With no rarity word, the Item Power line becomes the type and the line above it the
        // name.
        var byPower = ItemInfoExtractor.Extract([.. Line("Storm Crown", 800, 300), .. Line("Item Power 800", 800, 326), .. Line("+12 Armor", 800, 352)]);
        // With neither anchor, the first line is the name and the type stays empty.
        var byFirst = ItemInfoExtractor.Extract([.. Line("Storm Crown", 800, 300), .. Line("+12 Armor", 800, 326)]);

        Assert.Equal(new ItemInfo("Storm Crown", "Item Power 800"), byPower);
        Assert.Equal(new ItemInfo("Storm Crown", ""), byFirst);
        // No words give two empty strings rather than null.
        Assert.Equal(new ItemInfo("", ""), ItemInfoExtractor.Extract([]));
        // For a paragon, a line of only numbers and signs above the name is skipped, and the type
        // is Paragon.
        Assert.Equal(new ItemInfo("Storm Crown", "Paragon"), ItemInfoExtractor.ExtractParagon([.. Line("+5 +5", 800, 280), .. Line("Storm Crown", 800, 300)]));
        // Unsure words on a confident title line stay, short or long.
        OcrWord[] title = [.. Line("Ball", 800, 300), .. Line("Of", 860, 300, confidence: 40), .. Line("Chain", 900, 300, confidence: 20), .. Line("Lightning", 980, 300)];
        // The title is joined in reading order across all four words, despite the 40 and 20
        // confidences on Of and Chain.
        Assert.Equal(new ItemInfo("Ball Of Chain Lightning", "Skill"), ItemInfoExtractor.ExtractSkill(title));
    }

    [Fact]
    public void The_hover_window_falls_back_when_its_text_is_missing_too_small_or_too_large()
    {
        // Tooltip text is looked for above this hover point.
        var hover = new Point(960, 700);

        Assert.Equal("full-frame (no readable text)", ParagonRegionDetector.Detect(Frame, [.. Line("--", 900, 600)], hover).Method);
        // The only words lie 600 px above the hover point, and the test expects them not to count
        // as its tooltip.
        Assert.Equal("full-frame (no tooltip text above the hovered paragon icon)", ParagonRegionDetector.Detect(Frame, [.. Line("Rare Node", 900, 100)], hover).Method);
        // Two 2-letter words, each 24 px wide, make a region below tooltip size.
        Assert.Equal("full-frame (text above the paragon icon is too small for a tooltip)", ParagonRegionDetector.Detect(Frame, [.. Line("Ra No", 930, 600)], hover).Method);
        // A 500-pixel word from x 710 to 1210 widens the text past tooltip width.
        OcrWord[] wide = [.. Line("Rare Node", 900, 560), new("Strength", 95, new Rectangle(710, 590, 500, 20))];
        Assert.Equal("full-frame (text above the paragon icon spans more than a tooltip)", ParagonRegionDetector.Detect(Frame, wide, hover).Method);
        // Two lines of two words at y 560 and 590 above the hover point are accepted as the
        // tooltip.
        Assert.Equal("paragon-region (4 words)", ParagonRegionDetector.Detect(Frame, [.. Line("Rare Node", 900, 560), .. Line("Strength Bonus", 900, 590)], hover).Method);
    }

    [Fact]
    public void Prepared_images_keep_red_text_as_text()
    {
        using var source = Frames.New(40, 10);
        // Three 10-pixel bands: red text, a mid-grey background and near-white text.
        Frames.Fill(source, new Rectangle(0, 0, 10, 10), Color.FromArgb(200, 30, 30));
        Frames.Fill(source, new Rectangle(10, 0, 10, 10), Color.FromArgb(90, 90, 90));
        Frames.Fill(source, new Rectangle(20, 0, 10, 10), Color.FromArgb(230, 230, 230));

        using var prepared = ImagePrep.Prepare(source, scale: 1f);

        // Red maps to black just like light text, while the mid-grey band maps to white, so text
        // comes out dark on a white page.
        Assert.Equal(Color.Black.ToArgb(), prepared.GetPixel(5, 5).ToArgb());
        Assert.Equal(Color.White.ToArgb(), prepared.GetPixel(15, 5).ToArgb());
        Assert.Equal(Color.Black.ToArgb(), prepared.GetPixel(25, 5).ToArgb());
    }
}
