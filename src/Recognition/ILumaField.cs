namespace D4BuildGenerator.Recognition;

/// <summary>0-255 luma of a frame's pixel at (x, y).</summary>
internal interface ILumaField
{
    int this[int x, int y] { get; }
}
