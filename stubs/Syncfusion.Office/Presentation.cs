// Stand-in for Syncfusion.Presentation and Syncfusion.PresentationRenderer: presentations read with
// DocumentFormat.OpenXml. The renderer is plain: a white page or a PNG (System.Drawing) of the slide's size
// with the slide's text, its shapes' paragraphs top to bottom; layouts, pictures and styles are not drawn.
using System.Drawing;
using System.Drawing.Imaging;
using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

namespace Syncfusion.Presentation
{
    /// <summary>
    /// Only Png exists here, whereas Syncfusion's ExportImageFormat also offers other formats such
    /// as Jpeg.
    /// </summary>
    public enum ExportImageFormat { Png }

    /// <summary>What draws a slide; set on the presentation before ConvertToImage.</summary>
    public interface IPresentationRenderer
    {
        Stream ConvertToImage(ISlide slide, ExportImageFormat format);
    }

    public interface IPresentation : IDisposable
    {
        ISlides Slides { get; }

        BuiltInDocumentProperties BuiltInDocumentProperties { get; }

        IPresentationRenderer? PresentationRenderer { get; set; }
    }

    public interface ISlides
    {
        int Count { get; }

        ISlide this[int index] { get; }
    }

    public interface ISlide
    {
        /// <summary>Slide size in points.</summary>
        float Width { get; }

        float Height { get; }

        IReadOnlyList<string> Lines { get; }

        Stream ConvertToImage(ExportImageFormat format);
    }

    public class BuiltInDocumentProperties
    {
        /// <summary>
        /// These setters are internal here, so callers can only read the values, whereas
        /// Syncfusion's built-in document properties can also be set.
        /// </summary>
        public string? Title { get; internal set; }
        public string? Author { get; internal set; }
        public string? Subject { get; internal set; }
        public string? Keywords { get; internal set; }
        public string? Comments { get; internal set; }
        public DateTime CreationDate { get; internal set; }
        public DateTime LastSaveDate { get; internal set; }
        public string? ApplicationName { get; internal set; }
        public string? Company { get; internal set; }
    }

    public static class Presentation
    {
        public static IPresentation Open(Stream stream)
        {
            using var document = PresentationDocument.Open(stream, false);
            var part = document.PresentationPart ?? throw new InvalidDataException("The file holds no presentation.");
            var size = part.Presentation!.SlideSize;
            float width = (size?.Cx?.Value ?? 9144000) / 12700f, height = (size?.Cy?.Value ?? 6858000) / 12700f;

            var presentation = new LoadedPresentation();
            foreach (var id in part.Presentation.SlideIdList?.Elements<P.SlideId>() ?? [])
            {
                var slide = (SlidePart)part.GetPartById(id.RelationshipId!.Value!);
                // A placeholder without an offset of its own (a title takes the layout's) keeps the slide's order
                // ahead of positioned text.
                var lines = slide.Slide!.Descendants<P.Shape>()
                    .Select((shape, order) => (shape, order))
                    .OrderBy(s => s.shape.ShapeProperties?.Transform2D?.Offset?.Y?.Value ?? -1).ThenBy(s => s.order)
                    .SelectMany(s => s.shape.Descendants<A.Paragraph>())
                    .Select(p => string.Concat(p.Descendants<A.Text>().Select(t => t.Text)))
                    .ToList();
                presentation.SlideList.Add(new LoadedSlide(presentation, width, height, lines));
            }

            var package = document.PackageProperties;
            var extended = document.ExtendedFilePropertiesPart?.Properties;
            presentation.BuiltInDocumentProperties = new BuiltInDocumentProperties
            {
                Title = package.Title, Author = package.Creator, Subject = package.Subject, Keywords = package.Keywords,
                Comments = package.Description, CreationDate = package.Created ?? default, LastSaveDate = package.Modified ?? default,
                ApplicationName = extended?.Application?.Text, Company = extended?.Company?.Text
            };
            return presentation;
        }

        private sealed class LoadedPresentation : IPresentation, ISlides
        {
            public List<ISlide> SlideList { get; } = new();

            public ISlides Slides => this;

            public int Count => SlideList.Count;

            public ISlide this[int index] => SlideList[index];

            public BuiltInDocumentProperties BuiltInDocumentProperties { get; set; } = new();

            public IPresentationRenderer? PresentationRenderer { get; set; }

            /// <summary>
            /// Dispose does nothing here, because Open has already disposed the OpenXml package and
            /// keeps only text; Syncfusion's Dispose releases the loaded presentation.
            /// </summary>
            public void Dispose()
            {
            }
        }

        private sealed class LoadedSlide(LoadedPresentation presentation, float width, float height, List<string> lines) : ISlide
        {
            public float Width => width;

            public float Height => height;

            public IReadOnlyList<string> Lines => lines;

            public Stream ConvertToImage(ExportImageFormat format) => presentation.PresentationRenderer!.ConvertToImage(this, format);
        }
    }
}

namespace Syncfusion.PresentationRenderer
{
    using Syncfusion.Presentation;

    public class PresentationRenderer : IPresentationRenderer
    {
        /// <summary>A white PNG of the slide's size at 96 dpi with its text lines.</summary>
        public Stream ConvertToImage(ISlide slide, ExportImageFormat format)
        {
            int width = (int)Math.Round(slide.Width * 96 / 72), height = (int)Math.Round(slide.Height * 96 / 72);
            using var bitmap = new Bitmap(width, height);
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font("DejaVu Sans", 18, GraphicsUnit.Pixel))
            {
                graphics.Clear(Color.White);
                graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                float y = 48;
                foreach (var line in slide.Lines)
                {
                    var box = new RectangleF(48, y, width - 96, height - y);
                    graphics.DrawString(line, font, Brushes.Black, box);
                    y += graphics.MeasureString(line.Length == 0 ? " " : line, font, width - 96).Height + 6;
                }
            }
            var output = new MemoryStream();
            bitmap.Save(output, ImageFormat.Png);
            output.Position = 0;
            return output;
        }
    }

    public static class PresentationToPdfConverter
    {
        /// <summary>A page a slide, of the slide's size, with its text lines.</summary>
        public static Syncfusion.Pdf.PdfDocument Convert(IPresentation presentation)
        {
            var slides = Enumerable.Range(0, presentation.Slides.Count).Select(i => presentation.Slides[i]);
            return Syncfusion.Office.TextPdf.Write(slides.Select(s => ((double)s.Width, (double)s.Height, (IEnumerable<string>)s.Lines)));
        }
    }
}
