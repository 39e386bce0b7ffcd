// Stand-in for Syncfusion.Drawing: the plain geometry values the programs pass to the PDF stand-in.
namespace Syncfusion.Drawing;

public struct PointF
{
    public PointF(float x, float y) { X = x; Y = y; }
    public float X { get; set; }
    public float Y { get; set; }
}

public struct SizeF
{
    public SizeF(float width, float height) { Width = width; Height = height; }
    public float Width { get; set; }
    public float Height { get; set; }
}

public struct RectangleF
{
    public RectangleF(PointF location, SizeF size) { X = location.X; Y = location.Y; Width = size.Width; Height = size.Height; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
}
