/*
 * Runs the zalnolor program as a separate process for each Word, Excel and PowerPoint command,
 * then checks the JSON it prints last, the files it writes and, for PDFs, their extracted words.
 * Each test builds its own inputs with the Open XML SDK or ClosedXML and then chains the commands:
 * info first, then conversion to JSON and back where the format has one, then rendering. The error
 * tests check that a missing file, bad JSON, a wrong file type and a missing argument each come
 * back as their own ErrorCode.
 */
using System.Drawing;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using Dorriro.Tests;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace ZalnoLor.Tests;

/// <summary>Each zalnolor job run as its users run it, on documents made here.</summary>
public class OfficeTests
{
    private static readonly string Zalnolor = ProgramRunner.Dll("003_office", "zalnolor");
    /// <summary>
    /// xUnit creates a new instance for each test, so every test writes into its own temporary
    /// folder.
    /// </summary>
    private readonly string _dir = ProgramRunner.TempDir();

    /// <summary>
    /// Only the last line of standard output is parsed as JSON, so anything printed before the
    /// result is ignored; no extra environment is passed to the program.
    /// </summary>
    private static System.Text.Json.JsonElement Run(params string[] args) =>
        ProgramRunner.LastJson(ProgramRunner.Run(Zalnolor, null, args).Out);

    /// <summary>
    /// Words on a page are joined with single spaces and pages with newlines, so a phrase that
    /// crosses a paragraph break on the same page can still be matched as one string.
    /// </summary>
    private static string PdfText(string path)
    {
        using var pdf = UglyToad.PdfPig.PdfDocument.Open(path);
        return string.Join("\n", pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))));
    }

    [Fact]
    public void Help_lists_the_commands_and_an_unknown_command_is_refused()
    {
        // The help output is checked as raw text and is not parsed as JSON.
        Assert.Contains("--docx-to-sfdt", ProgramRunner.Run(Zalnolor, null, "--help").Out);
        Assert.Equal("VALIDATION_INVALID_ARGS", Run("--bogus").GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public void Word_document_round_trips_through_sfdt_and_renders_to_pdf()
    {
        var docx = Path.Combine(_dir, "ugovor.docx");
        using (var doc = WordprocessingDocument.Create(docx, WordprocessingDocumentType.Document))
        {
            // A TabChar sits between two Text elements in one run; the six words expected below
            // are Prvi, pasus, ugovora., Drugi, pasus: and čćžšđ., with the tab separating pasus
            // from ugovora.
            doc.AddMainDocumentPart().Document = new W.Document(new W.Body(
                new W.Paragraph(new W.Run(new W.Text("Prvi pasus"), new W.TabChar(), new W.Text("ugovora."))),
                new W.Paragraph(new W.Run(new W.Text("Drugi pasus: čćžšđ.")))));
            doc.PackageProperties.Title = "Ugovor";
            doc.PackageProperties.Creator = "Ana Anić";
            // Application and Company go in a separate extended-properties part, not in the core
            // package properties that hold Title and Creator.
            doc.AddExtendedFilePropertiesPart().Properties = new DocumentFormat.OpenXml.ExtendedProperties.Properties(
                new DocumentFormat.OpenXml.ExtendedProperties.Application("Microsoft Office Word"),
                new DocumentFormat.OpenXml.ExtendedProperties.Company("Dorriro"));
        }

        var info = Run("--docx-info", docx);
        Assert.Equal("Ugovor", info.GetProperty("Title").GetString());
        Assert.Equal("Ana Anić", info.GetProperty("Author").GetString());
        Assert.Equal("Microsoft Office Word", info.GetProperty("Application").GetString());
        Assert.Equal(6, info.GetProperty("WordCount").GetInt32());
        Assert.Equal(1, info.GetProperty("PageCount").GetInt32());

        var sfdt = Path.Combine(_dir, "ugovor.json");
        Assert.True(Run("--docx-to-sfdt", docx, sfdt).GetProperty("Success").GetBoolean());
        // Because the file is read as plain text and the diacritics are expected verbatim, the
        // SFDT output must write them unescaped.
        Assert.Contains("Drugi pasus: čćžšđ.", File.ReadAllText(sfdt));

        var back = Path.Combine(_dir, "natrag.docx");
        Assert.True(Run("--sfdt-to-docx", sfdt, back).GetProperty("Success").GetBoolean());
        // The round trip is judged by comparing the program's own character counts for both files,
        // not by a fixed number.
        Assert.Equal(info.GetProperty("CharacterCount").GetInt32(), Run("--docx-info", back).GetProperty("CharacterCount").GetInt32());
        using (var doc = WordprocessingDocument.Open(back, false))
            Assert.Equal(["Prvi pasus\tugovora.", "Drugi pasus: čćžšđ."], doc.MainDocumentPart!.Document!.Body!.Elements<W.Paragraph>().Select(p => p.InnerText));

        var pdf = Path.Combine(_dir, "ugovor.pdf");
        Assert.True(Run("--docx-to-pdf", docx, pdf).GetProperty("Success").GetBoolean());
        // Both paragraphs fit on one page, so PdfText joins them with a space; the tab is expected
        // to end up as a plain word break between pasus and ugovora.
        Assert.Contains("pasus ugovora. Drugi pasus: čćžšđ.", PdfText(pdf));
    }

    [Fact]
    public void Word_errors_are_reported_as_codes()
    {
        Assert.Equal("FILE_NOT_FOUND", Run("--docx-info", Path.Combine(_dir, "nema.docx")).GetProperty("ErrorCode").GetString());
        var empty = Path.Combine(_dir, "prazno.json");
        File.WriteAllText(empty, "");
        Assert.Equal("INVALID_SFDT", Run("--sfdt-to-docx", empty, Path.Combine(_dir, "x.docx")).GetProperty("ErrorCode").GetString());
        File.WriteAllText(empty, "{ nije json");
        Assert.Equal("INVALID_SFDT", Run("--sfdt-to-docx", empty, Path.Combine(_dir, "x.docx")).GetProperty("ErrorCode").GetString());
        var odd = Path.Combine(_dir, "slika.png");
        File.WriteAllText(odd, "x");
        Assert.Equal("UNSUPPORTED_FORMAT", Run("--docx-to-sfdt", odd, Path.Combine(_dir, "x.json")).GetProperty("ErrorCode").GetString());
        // When the file type is wrong and the output path is also missing, the argument error is
        // the one reported.
        Assert.Equal("VALIDATION_INVALID_ARGS", Run("--docx-to-pdf", odd).GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public void Workbook_round_trips_through_ej2_json_and_renders_to_pdf()
    {
        var xlsx = Path.Combine(_dir, "izvestaj.xlsx");
        using (var book = new XLWorkbook())
        {
            var sales = book.Worksheets.Add("Prodaja");
            sales.Cell(1, 1).Value = "Artikal";
            sales.Cell(2, 1).Value = "Jabuka";
            // Prodaja fills A1, A2 and C2 (the number 42.5); Zalihe holds only B4, so its first
            // three rows are empty.
            sales.Cell(2, 3).Value = 42.5;
            book.Worksheets.Add("Zalihe").Cell(4, 2).Value = "Kruška";
            book.Properties.Title = "Izveštaj";
            book.Properties.Author = "Marko";
            book.SaveAs(xlsx);
        }

        var info = Run("--xlsx-info", xlsx);
        Assert.Equal(2, info.GetProperty("SheetCount").GetInt32());
        Assert.Equal(["Prodaja", "Zalihe"], info.GetProperty("SheetNames").EnumerateArray().Select(e => e.GetString()));
        // These counts are taken over both sheets: Prodaja reaches row 2 and column C, and Zalihe
        // reaches row 4 and column B.
        Assert.Equal(6, info.GetProperty("RowCount").GetInt32());
        Assert.Equal(3, info.GetProperty("ColumnCount").GetInt32());
        Assert.Equal("Izveštaj", info.GetProperty("Title").GetString());
        Assert.Equal("Marko", info.GetProperty("Author").GetString());
        Assert.Equal("Microsoft Excel", info.GetProperty("Application").GetString());

        var json = Path.Combine(_dir, "izvestaj.json");
        Assert.True(Run("--xlsx-to-sfjson", xlsx, json).GetProperty("Success").GetBoolean());
        Assert.Contains("\"Zalihe\"", File.ReadAllText(json));
        // A sheet written by hand: rows and cells without "index" follow the one before them.
        var edited = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(json))!;
        edited["Workbook"]!["sheets"]!.AsArray().Add(System.Text.Json.Nodes.JsonNode.Parse(
            """{"name":"Ručno","rows":[{"cells":[{"value":"a1"},{"value":"b1"}]},{"cells":[{"value":"a2"}]}]}"""));
        File.WriteAllText(json, edited.ToJsonString());

        var back = Path.Combine(_dir, "natrag.xlsx");
        Assert.True(Run("--sfjson-to-xlsx", json, back).GetProperty("Success").GetBoolean());
        using (var book = new XLWorkbook(back))
        {
            // GetDouble reads the cell as a number, so 42.5 must come back as a numeric value and
            // not as text.
            Assert.Equal(42.5, book.Worksheet("Prodaja").Cell(2, 3).GetDouble());
            Assert.Equal("Kruška", book.Worksheet("Zalihe").Cell(4, 2).GetString());
            var hand = book.Worksheet("Ručno");
            // Since the hand-written rows carry no indexes, the first row becomes row 1 with a1 in
            // A and b1 in B, and the next row becomes row 2, starting again at column A.
            Assert.Equal(("a1", "b1", "a2"), (hand.Cell("A1").GetString(), hand.Cell("B1").GetString(), hand.Cell("A2").GetString()));
        }

        var pdf = Path.Combine(_dir, "izvestaj.pdf");
        Assert.True(Run("--xlsx-to-pdf", xlsx, pdf).GetProperty("Success").GetBoolean());
        var text = PdfText(pdf);
        Assert.Contains("Jabuka", text);
        // The number is expected with a point as its decimal separator.
        Assert.Contains("42.5", text);
        Assert.Contains("Kruška", text);
    }

    [Fact]
    public void Workbook_errors_are_reported_as_codes()
    {
        Assert.Equal("FILE_NOT_FOUND", Run("--xlsx-info", Path.Combine(_dir, "nema.xlsx")).GetProperty("ErrorCode").GetString());
        var bad = Path.Combine(_dir, "lose.json");
        // A file holding only whitespace is expected to give the same code as text that is not
        // JSON.
        File.WriteAllText(bad, " ");
        Assert.Equal("INVALID_SFJSON", Run("--sfjson-to-xlsx", bad, Path.Combine(_dir, "x.xlsx")).GetProperty("ErrorCode").GetString());
        File.WriteAllText(bad, "nije json");
        Assert.Equal("INVALID_SFJSON", Run("--sfjson-to-xlsx", bad, Path.Combine(_dir, "x.xlsx")).GetProperty("ErrorCode").GetString());
        Assert.Equal("VALIDATION_INVALID_ARGS", Run("--xlsx-to-pdf", bad).GetProperty("ErrorCode").GetString());
    }

    [Fact]
    public void Presentation_renders_a_page_and_an_image_a_slide()
    {
        var pptx = Path.Combine(_dir, "prezentacija.pptx");
        using (var document = PresentationDocument.Create(pptx, PresentationDocumentType.Presentation))
        {
            var part = document.AddPresentationPart();
            // 9144000 by 6858000 EMU is 10 by 7.5 inches at 914400 EMU per inch; at 96 pixels per
            // inch that is 960 by 720, the image size checked below.
            part.Presentation = new P.Presentation(new P.SlideIdList(), new P.SlideSize { Cx = 9144000, Cy = 6858000 });
            for (int i = 1; i <= 3; i++)
            {
                // Each slide part gets a relationship id from rId1 to rId3, and the SlideId added
                // below points back to it.
                var slide = part.AddNewPart<SlidePart>($"rId{i}");
                slide.Slide = new P.Slide(new P.CommonSlideData(new P.ShapeTree(
                    new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1, Name = "" },
                        new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                    new P.GroupShapeProperties(),
                    // The title placeholder has no offset of its own (it takes the layout's); the text box has one.
                    new P.Shape(new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "Naslov" },
                            new P.NonVisualShapeDrawingProperties(),
                            new P.ApplicationNonVisualDrawingProperties(new P.PlaceholderShape { Type = P.PlaceholderValues.Title })),
                        new P.ShapeProperties(),
                        new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text($"Naslov {i}"))))),
                    new P.Shape(new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 3, Name = "Tekst" },
                            new P.NonVisualShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()),
                        new P.ShapeProperties(new A.Transform2D(new A.Offset { X = 457200, Y = 1600200 }, new A.Extents { Cx = 8229600, Cy = 4525963 })),
                        new P.TextBody(new A.BodyProperties(), new A.Paragraph(new A.Run(new A.Text($"Tekst slajda {i}"))))))));
                // Slide ids start at 256 because PresentationML does not allow lower slide ids.
                part.Presentation.SlideIdList!.Append(new P.SlideId { Id = (uint)(255 + i), RelationshipId = $"rId{i}" });
            }
            document.PackageProperties.Title = "Plan";
            document.PackageProperties.Creator = "Jovan";
            // Only Company is put in the extended properties here, and the info command is
            // expected to report it.
            document.AddExtendedFilePropertiesPart().Properties = new DocumentFormat.OpenXml.ExtendedProperties.Properties(
                new DocumentFormat.OpenXml.ExtendedProperties.Company("Dorriro"));
        }

        var info = Run("--pptx-info", pptx);
        Assert.Equal(3, info.GetProperty("SlideCount").GetInt32());
        Assert.Equal("Plan", info.GetProperty("Title").GetString());
        Assert.Equal("Jovan", info.GetProperty("Author").GetString());
        Assert.Equal("Dorriro", info.GetProperty("Company").GetString());

        var pdf = Path.Combine(_dir, "prezentacija.pdf");
        Assert.True(Run("--pptx-to-pdf", pptx, pdf).GetProperty("Success").GetBoolean());
        using (var document = UglyToad.PdfPig.PdfDocument.Open(pdf))
        {
            Assert.Equal(3, document.NumberOfPages);
            // The text on page 3 shows that slide order is kept and that the title's words come
            // before those of the text box.
            Assert.Equal("Naslov 3 Tekst slajda 3", string.Join(" ", document.GetPage(3).GetWords().Select(w => w.Text)));
        }

        var images = Path.Combine(_dir, "slike");
        Assert.Contains("3 slajdova", Run("--pptx-to-images", pptx, images).GetProperty("Message").GetString());
        for (int i = 1; i <= 3; i++)
        {
            // Files are named slide-001 to slide-003; the literal 00 prefix in this path fits
            // single-digit slide numbers only.
            using var image = new Bitmap(Path.Combine(images, $"slide-00{i}.png"));
            Assert.Equal((960, 720), (image.Width, image.Height));
            // The slide's text is drawn: some pixels are dark.
            Assert.Contains(Enumerable.Range(0, 300).Select(x => image.GetPixel(48 + x, 60).GetBrightness()), b => b < 0.5f);
        }
    }

    [Fact]
    public void Presentation_errors_are_reported_as_codes()
    {
        Assert.Equal("FILE_NOT_FOUND", Run("--pptx-info", Path.Combine(_dir, "nema.pptx")).GetProperty("ErrorCode").GetString());
        var text = Path.Combine(_dir, "beleske.txt");
        File.WriteAllText(text, "x");
        // A .txt input is refused as UNSUPPORTED_FORMAT when an output path is given, while the
        // same file with no output path gives an argument error.
        Assert.Equal("UNSUPPORTED_FORMAT", Run("--pptx-to-pdf", text, Path.Combine(_dir, "x.pdf")).GetProperty("ErrorCode").GetString());
        Assert.Equal("VALIDATION_INVALID_ARGS", Run("--pptx-to-images", text).GetProperty("ErrorCode").GetString());
    }
}
