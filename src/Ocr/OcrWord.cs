using System.Drawing;

namespace D4BuildGenerator.Ocr;

/// <summary>One recognized word: its text, Tesseract's 0-100 confidence, and its box in frame pixels.</summary>
public sealed record OcrWord(string Text, float Confidence, Rectangle Box);
