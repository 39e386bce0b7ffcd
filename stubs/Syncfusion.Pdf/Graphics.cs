// Stand-in for Syncfusion.Pdf.Graphics: an image (decoded with System.Drawing) drawn on a signature's
// appearance; the drawing is recorded here and written as PDF XObjects by IncrementalUpdate.
using System.IO.Compression;

namespace Syncfusion.Pdf.Graphics;

public class PdfBitmap
{
    /// <summary>
    /// Alpha is not kept as a soft mask: the colour is blended onto white. Syncfusion's PdfBitmap,
    /// by contrast, keeps a PNG's transparency.
    /// </summary>
    public PdfBitmap(Stream stream)
    {
        using var bitmap = new System.Drawing.Bitmap(stream);
        Width = bitmap.Width;
        Height = bitmap.Height;
        var rgb = new byte[Width * Height * 3];
        for (int y = 0, i = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                var c = bitmap.GetPixel(x, y);
                // Transparent pixels are laid on white.
                rgb[i++] = (byte)((c.R * c.A + 255 * (255 - c.A)) / 255);
                rgb[i++] = (byte)((c.G * c.A + 255 * (255 - c.A)) / 255);
                rgb[i++] = (byte)((c.B * c.A + 255 * (255 - c.A)) / 255);
            }
        }
        using var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(rgb);
        FlateData = compressed.ToArray();
    }

    internal int Width { get; }

    internal int Height { get; }

    internal byte[] FlateData { get; }
}

public class PdfGraphics
{
    internal List<(PdfBitmap Image, float X, float Y, float Width, float Height)> Images { get; } = new();

    public void DrawImage(PdfBitmap image, float x, float y, float width, float height)
    {
        Images.Add((image, x, y, width, height));
    }
}

public class PdfTemplate
{
    public PdfGraphics Graphics { get; } = new();
}

public class PdfAppearance
{
    public PdfTemplate Normal { get; } = new();
}
