// Reads one tooltip off a screenshot:
//   dotnet run --project example -- SCREENSHOT.png [equipment|skill|paragon|glyph|talisman] [X,Y]
// The point is the hover, required for all but equipment. The crop is saved beside the screenshot.
using System.Drawing;
using System.Drawing.Imaging;
using D4BuildGenerator.Recognition;

// Any bad input prints this line to standard error, and the program exits with code 1.
const string Usage = "usage: example SCREENSHOT.png [equipment|skill|paragon|glyph|talisman] [X,Y]";

var section = args.Length > 1 ? args[1] : "equipment";
// The hover is read only from a third argument of exactly two comma-separated integers: "640,300"
// gives (640, 300), while "640" or "1,2,3" leave it null.
Point? hover = args.Length > 2 && args[2].Split(',') is [var xs, var ys]
    && int.TryParse(xs, out var x) && int.TryParse(ys, out var y) ? new Point(x, y) : null;
// Equipment needs no hover. The other sections map to a target only when a hover was parsed, so
// "skill" without a point, or an unknown section, falls to null.
CaptureTarget? target = (section, hover) switch
{
    ("equipment", _) => CaptureTarget.Equipment,
    ("skill", { } p) => CaptureTarget.Skill(p),
    ("paragon", { } p) => CaptureTarget.Paragon(p),
    ("glyph", { } p) => CaptureTarget.ParagonGlyph(p),
    ("talisman", { } p) => CaptureTarget.Talisman(p),
    _ => null,
};
if (args.Length == 0 || !File.Exists(args[0]) || target is null)
{
    Console.Error.WriteLine(Usage);
    return 1;
}

using var frame = new Bitmap(args[0]);
using var processor = new CaptureProcessor();
using var result = processor.Process(frame, target);
// The crop is written beside the screenshot: shots/a.png read as skill gives
// shots/a-skill-crop.png.
var crop = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[0]))!,
    Path.GetFileNameWithoutExtension(args[0]) + "-" + section + "-crop.png");
result.Image.Save(crop, ImageFormat.Png);

Console.WriteLine($"name:       {result.Name}");
Console.WriteLine($"type:       {result.Type}");
Console.WriteLine($"method:     {result.DetectionMethod}");
Console.WriteLine($"region:     {result.Region}");
Console.WriteLine($"confidence: {result.OcrConfidence:0.0}");
Console.WriteLine($"crop:       {crop}");
return 0;
