// Part of the office stand-in: the plain "renderer" behind DocIORenderer, XlsIORenderer and
// PresentationToPdfConverter. It writes lines of text on pages with PdfPig's PdfDocumentBuilder
// (DejaVu Sans when the system has it, for letters beyond Latin-1) and starts a new page when one is full.
using Syncfusion.Pdf;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Syncfusion.Office;

internal static class TextPdf
{
    public const double A4Width = 595, A4Height = 842;
    private const double Margin = 50, FontSize = 11, Leading = 15;
    private static readonly string[] FontPaths =
    [
        "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf",
        "C:/Windows/Fonts/arial.ttf"
    ];

    /// <summary>One PDF with a group of pages for each entry: its lines, top to bottom, on pages of its size.</summary>
    public static PdfDocument Write(IEnumerable<(double Width, double Height, IEnumerable<string> Lines)> groups)
    {
        using var builder = new PdfDocumentBuilder();
        var fontPath = FontPaths.FirstOrDefault(File.Exists);
        var font = fontPath is null
            ? builder.AddStandard14Font(Standard14Font.Helvetica)
            : builder.AddTrueTypeFont(File.ReadAllBytes(fontPath));

        foreach (var (width, height, lines) in groups)
        {
            var page = builder.AddPage(width, height);
            double y = height - Margin;
            int perLine = Math.Max(10, (int)((width - 2 * Margin) / (FontSize * 0.55)));
            foreach (var line in lines.SelectMany(l => l.Split('\n')).SelectMany(l => Wrap(l, perLine)))
            {
                if (y < Margin)
                {
                    page = builder.AddPage(width, height);
                    y = height - Margin;
                }
                if (line.Length > 0)
                    page.AddText(line, FontSize, new PdfPoint(Margin, y), font);
                y -= Leading;
            }
        }
        return new PdfDocument(builder.Build());
    }

    private static IEnumerable<string> Wrap(string line, int width)
    {
        line = new string(line.Replace('\t', ' ').Where(c => !char.IsControl(c)).ToArray());
        while (line.Length > width)
        {
            int cut = line.LastIndexOf(' ', width);
            if (cut <= 0) cut = width;
            yield return line[..cut];
            line = line[cut..].TrimStart();
        }
        yield return line;
    }
}
