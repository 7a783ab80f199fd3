// Stand-in for the System.Drawing bridge that Tesseract's .NET Framework builds ship as
// PixConverter: the netstandard build used here lacks it, and the package that adds it is not
// served. It hands the bitmap to the served Tesseract package as PNG bytes.
using System.Drawing;

namespace Tesseract;

internal static class PixConverter
{
    public static Pix ToPix(Bitmap image)
    {
        using var png = new MemoryStream();
        image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        return Pix.LoadFromMemory(png.ToArray());
    }
}
