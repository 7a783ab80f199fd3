/*
 * Checks ScrollPromptDetector on plain text and on OCR words. The Word helper gives each word a
 * box 12 px per character wide on row 900 unless y is given.
 */
using System.Drawing;
using D4BuildGenerator.Ocr;
using D4BuildGenerator.Recognition;

namespace D4BuildGenerator.Tests;

public class ScrollPromptDetectorTests
{
    private static OcrWord Word(string text, int x, int y = 900) => new(text, 90, new Rectangle(x, y, text.Length * 12, 20));

    [Fact]
    public void Finds_the_prompt_in_text()
    {
        // Case and extra spaces are ignored, but Scrolled downward does not count.
        Assert.True(ScrollPromptDetector.ContainsScrollDown("Stats\nSCROLL  DOWN for more"));
        Assert.False(ScrollPromptDetector.ContainsScrollDown("Scrolled downward"));
    }

    [Fact]
    public void Finds_the_prompt_merged_or_split_in_words_and_nothing_else()
    {
        Assert.True(ScrollPromptDetector.ContainsScrollDown([Word("ScrollDown", 100)]));
        // Fragments on one row are joined, so Scroll, do and wn match; the same words on different
        // rows, or with a different first word, do not.
        Assert.True(ScrollPromptDetector.ContainsScrollDown([Word("Scroll", 100), Word("do", 180), Word("wn", 208)]));
        Assert.False(ScrollPromptDetector.ContainsScrollDown([Word("Scroll", 100), Word("Down", 180, y: 300)]));
        Assert.False(ScrollPromptDetector.ContainsScrollDown([Word("Armor", 100), Word("Down", 180)]));
    }
}
