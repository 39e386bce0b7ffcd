// Stand-in for Syncfusion.DocIO, Syncfusion.DocIORenderer and Syncfusion.EJ2.DocumentEditor: Word documents
// read and written with DocumentFormat.OpenXml (the Docx family) or as plain text (Txt). Formats that no
// served package reads here (Doc, Rtf, Odt, WordML) throw NotSupportedException. The PDF "renderer" and the
// SFDT are plain: the paragraphs' text, a line / a block each; styles, tables and images are not rebuilt.
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Newtonsoft.Json;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Syncfusion.DocIO
{
    public enum FormatType { Docx, Doc, Rtf, Txt, Odt }
}

namespace Syncfusion.DocIO.DLS
{
    public class BuiltinDocumentProperties
    {
        public string? Title { get; internal set; }
        public string? Author { get; internal set; }
        public string? Subject { get; internal set; }
        public string? Keywords { get; internal set; }
        public string? Comments { get; internal set; }
        public DateTime CreateDate { get; internal set; }
        public DateTime LastSaveDate { get; internal set; }
        public string? ApplicationName { get; internal set; }
        public string? Company { get; internal set; }
    }

    public class WordDocument : IDisposable
    {
        public WordDocument(Stream stream, FormatType type)
        {
            if (type == FormatType.Txt)
            {
                using var reader = new StreamReader(stream);
                Paragraphs = reader.ReadToEnd().Replace("\r\n", "\n").Split('\n').ToList();
                return;
            }
            if (type != FormatType.Docx)
                throw new NotSupportedException($"Format {type} is not read by this stand-in (only Docx and Txt).");

            using var document = WordprocessingDocument.Open(stream, false);
            Paragraphs = Syncfusion.Office.WordText.Paragraphs(document);
            var package = document.PackageProperties;
            BuiltinDocumentProperties = new BuiltinDocumentProperties
            {
                Title = package.Title,
                Author = package.Creator,
                Subject = package.Subject,
                Keywords = package.Keywords,
                Comments = package.Description,
                CreateDate = package.Created ?? default,
                LastSaveDate = package.Modified ?? default,
                ApplicationName = document.ExtendedFilePropertiesPart?.Properties?.Application?.Text,
                Company = document.ExtendedFilePropertiesPart?.Properties?.Company?.Text
            };
        }

        internal List<string> Paragraphs { get; }

        public BuiltinDocumentProperties BuiltinDocumentProperties { get; } = new();

        public string GetText() => string.Join("\n", Paragraphs);

        /// <summary>
        /// This stub keeps no open resources after the constructor, so there is nothing to release
        /// here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace Syncfusion.DocIORenderer
{
    public class DocIORenderer : IDisposable
    {
        /// <summary>The document's paragraphs as lines of text on A4 pages.</summary>
        public Syncfusion.Pdf.PdfDocument ConvertToPDF(Syncfusion.DocIO.DLS.WordDocument document)
        {
            return Syncfusion.Office.TextPdf.Write([(Syncfusion.Office.TextPdf.A4Width, Syncfusion.Office.TextPdf.A4Height, document.Paragraphs)]);
        }

        public void Dispose()
        {
        }
    }
}

namespace Syncfusion.EJ2.DocumentEditor
{
    public enum FormatType { Docx, Doc, Rtf, Txt, WordML }

    /// <summary>Plain SFDT: {"sections":[{"blocks":[{"inlines":[{"text":"…"}]}]}]}, a block a paragraph.</summary>
    public class WordDocument : IDisposable
    {
        [JsonProperty("sections")]
        public List<Section> Sections { get; set; } = new();

        public static WordDocument Load(Stream stream, FormatType type)
        {
            var paragraphs = type switch
            {
                FormatType.Docx => new Syncfusion.DocIO.DLS.WordDocument(stream, Syncfusion.DocIO.FormatType.Docx).Paragraphs,
                FormatType.Txt => new Syncfusion.DocIO.DLS.WordDocument(stream, Syncfusion.DocIO.FormatType.Txt).Paragraphs,
                _ => throw new NotSupportedException($"Format {type} is not read by this stand-in (only Docx and Txt).")
            };
            var section = new Section();
            section.Blocks.AddRange(paragraphs.Select(p => new Block { Inlines = { new Inline { Text = p } } }));
            return new WordDocument { Sections = { section } };
        }

        /// <summary>A docx with the SFDT's paragraphs; JSON that doesn't parse throws Newtonsoft's JsonException.</summary>
        public static Stream Save(string sfdt, FormatType type)
        {
            // The type argument is ignored and the stream always holds a docx, unlike Syncfusion's
            // Save, which writes the format it is given.
            var document = JsonConvert.DeserializeObject<WordDocument>(sfdt) ?? new WordDocument();
            var output = new MemoryStream();
            using (var docx = WordprocessingDocument.Create(output, WordprocessingDocumentType.Document))
            {
                var main = docx.AddMainDocumentPart();
                var body = new W.Body();
                foreach (var block in document.Sections.SelectMany(s => s.Blocks))
                {
                    var text = string.Concat(block.Inlines.Select(i => i.Text));
                    body.Append(new W.Paragraph(new W.Run(new W.Text(text) { Space = SpaceProcessingModeValues.Preserve })));
                }
                main.Document = new W.Document(body);
            }
            output.Position = 0;
            return output;
        }

        public void Dispose()
        {
        }
    }

    public class Section
    {
        [JsonProperty("blocks")]
        public List<Block> Blocks { get; set; } = new();
    }

    public class Block
    {
        [JsonProperty("inlines")]
        public List<Inline> Inlines { get; set; } = new();
    }

    public class Inline
    {
        [JsonProperty("text")]
        public string? Text { get; set; }
    }
}

namespace Syncfusion.Office
{
    internal static class WordText
    {
        public static List<string> Paragraphs(WordprocessingDocument document)
        {
            var body = document.MainDocumentPart?.Document?.Body;
            return body is null
                ? new List<string>()
                : body.Descendants<W.Paragraph>().Select(p => string.Concat(p.Descendants().Select(e => e switch
                {
                    W.Text t => t.Text,
                    W.TabChar => "\t",
                    W.Break or W.CarriageReturn => "\n",
                    _ => ""
                }))).ToList();
        }
    }
}
