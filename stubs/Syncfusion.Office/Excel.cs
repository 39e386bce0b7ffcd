// Stand-in for Syncfusion.XlsIO, Syncfusion.XlsIORenderer and Syncfusion.EJ2.Spreadsheet: workbooks read
// and written with ClosedXML. The EJ2 JSON is plain ({"Workbook":{"sheets":[{"name","rows":[{"index",
// "cells":[{"index","value"}]}]}]}}, 0-based indexes, empty cells left out); the PDF "renderer" writes each
// sheet's name and its used rows as lines of text. Styles, formula evaluation and charts are not rebuilt.
using System.Collections;
using ClosedXML.Excel;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;

namespace Syncfusion.XlsIO
{
    public class ExcelEngine : IDisposable
    {
        public IApplication Excel { get; } = new IApplication();

        /// <summary>
        /// Nothing is saved here. Disposing only releases the ClosedXML workbooks that were opened
        /// through this engine.
        /// </summary>
        public void Dispose()
        {
            foreach (var workbook in Excel.Workbooks.Opened) workbook.Book.Dispose();
        }
    }

    public class IApplication
    {
        public IWorkbooks Workbooks { get; } = new IWorkbooks();
    }

    public class IWorkbooks
    {
        internal List<IWorkbook> Opened { get; } = new();

        /// <summary>
        /// The stream must be seekable. After ClosedXML has read it, it is rewound and opened a
        /// second time with OpenXml to get the application name.
        /// </summary>
        public IWorkbook Open(Stream stream)
        {
            var workbook = new IWorkbook(new XLWorkbook(stream));
            // ClosedXML doesn't read the producing application (docProps/app.xml); OpenXml does.
            stream.Position = 0;
            using (var package = SpreadsheetDocument.Open(stream, false))
                workbook.BuiltInDocumentProperties.ApplicationName = package.ExtendedFilePropertiesPart?.Properties?.Application?.Text;
            Opened.Add(workbook);
            return workbook;
        }
    }

    public class IWorkbook
    {
        internal IWorkbook(XLWorkbook book)
        {
            Book = book;
            var p = book.Properties;
            BuiltInDocumentProperties = new BuiltInDocumentProperties
            {
                Title = p.Title, Author = p.Author, Subject = p.Subject, Keywords = p.Keywords, Comments = p.Comments,
                CreationDate = p.Created, LastSaveDate = p.Modified, Company = p.Company
            };
            Worksheets = new IWorksheets(book.Worksheets.Select(w => new IWorksheet(w)).ToList());
        }

        internal XLWorkbook Book { get; }

        public BuiltInDocumentProperties BuiltInDocumentProperties { get; }

        public IWorksheets Worksheets { get; }
    }

    public class BuiltInDocumentProperties
    {
        /// <summary>
        /// Outside this assembly these properties can only be read, unlike Syncfusion's built-in
        /// properties, which can be set and are saved with the workbook.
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

    public class IWorksheets : IEnumerable
    {
        private readonly List<IWorksheet> _sheets;

        internal IWorksheets(List<IWorksheet> sheets)
        {
            _sheets = sheets;
        }

        public int Count => _sheets.Count;

        public IEnumerator GetEnumerator() => _sheets.GetEnumerator();
    }

    public class IWorksheet
    {
        internal IWorksheet(IXLWorksheet sheet)
        {
            Sheet = sheet;
            UsedRange = new IRange(sheet.LastRowUsed()?.RowNumber() ?? 0, sheet.LastColumnUsed()?.ColumnNumber() ?? 0);
        }

        internal IXLWorksheet Sheet { get; }

        public string Name => Sheet.Name;

        public IRange UsedRange { get; }
    }

    public class IRange
    {
        internal IRange(int lastRow, int lastColumn)
        {
            LastRow = lastRow;
            LastColumn = lastColumn;
        }

        public int LastRow { get; }

        public int LastColumn { get; }
    }
}

namespace Syncfusion.XlsIORenderer
{
    public class XlsIORenderer
    {
        public Syncfusion.Pdf.PdfDocument ConvertToPDF(Syncfusion.XlsIO.IWorkbook workbook)
        {
            var lines = new List<string>();
            // Only used rows become lines, so empty rows between them leave no gap. Each row is
            // printed from column 1 to the sheet's last used column, so empty cells show as empty
            // fields between the separators. Syncfusion's renderer instead lays the sheet out on
            // pages as it would be printed.
            foreach (Syncfusion.XlsIO.IWorksheet sheet in workbook.Worksheets)
            {
                if (lines.Count > 0) lines.Add("");
                lines.Add(sheet.Name);
                foreach (var row in sheet.Sheet.RowsUsed())
                    lines.Add(string.Join(" | ", row.Cells(1, sheet.UsedRange.LastColumn).Select(c => c.GetFormattedString())));
            }
            return Syncfusion.Office.TextPdf.Write([(Syncfusion.Office.TextPdf.A4Width, Syncfusion.Office.TextPdf.A4Height, lines)]);
        }
    }
}

namespace Syncfusion.EJ2.Spreadsheet
{
    public enum SaveType { Xlsx }

    public class OpenRequest
    {
        public IFormFile? File { get; set; }
    }

    public class SaveSettings
    {
        public string? JSONData { get; set; }
        public string? FileName { get; set; }
        public SaveType SaveType { get; set; }
    }

    public static class Workbook
    {
        public static string Open(OpenRequest request)
        {
            using var stream = request.File!.OpenReadStream();
            using var book = new XLWorkbook(stream);
            var sheets = new JArray();
            foreach (var sheet in book.Worksheets)
            {
                var rows = new JArray();
                foreach (var row in sheet.RowsUsed())
                {
                    var cells = new JArray();
                    foreach (var cell in row.CellsUsed())
                    {
                        var v = cell.Value;
                        JToken value = v.IsNumber ? v.GetNumber() : v.IsBoolean ? v.GetBoolean() : cell.GetFormattedString();
                        cells.Add(new JObject { ["index"] = cell.Address.ColumnNumber - 1, ["value"] = value });
                    }
                    rows.Add(new JObject { ["index"] = row.RowNumber() - 1, ["cells"] = cells });
                }
                sheets.Add(new JObject { ["name"] = sheet.Name, ["rows"] = rows });
            }
            return new JObject { ["Workbook"] = new JObject { ["sheets"] = sheets } }.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>An xlsx built from the EJ2 JSON; JSON that doesn't parse throws Newtonsoft's JsonException.</summary>
        public static FileStreamResult Save(SaveSettings settings)
        {
            var root = JObject.Parse(settings.JSONData ?? "");
            var workbook = root["Workbook"] as JObject ?? root;
            using var book = new XLWorkbook();
            foreach (var sheet in workbook["sheets"]?.Children<JObject>() ?? [])
            {
                var name = (string?)sheet["name"];
                var target = book.Worksheets.Add(string.IsNullOrWhiteSpace(name) ? $"Sheet{book.Worksheets.Count + 1}" : name);
                int rowIndex = -1;
                foreach (var row in sheet["rows"]?.Children<JObject>() ?? [])
                {
                    // A row or cell without "index" follows the one before it.
                    rowIndex = (int?)row["index"] ?? rowIndex + 1;
                    int cellIndex = -1;
                    foreach (var cell in row["cells"]?.Children<JObject>() ?? [])
                    {
                        cellIndex = (int?)cell["index"] ?? cellIndex + 1;
                        var value = cell["value"];
                        var xl = target.Cell(rowIndex + 1, cellIndex + 1);
                        if (value is null || value.Type == JTokenType.Null) continue;
                        if (value.Type is JTokenType.Integer or JTokenType.Float) xl.Value = (double)value;
                        else if (value.Type == JTokenType.Boolean) xl.Value = (bool)value;
                        else xl.Value = (string?)value;
                    }
                }
            }
            if (book.Worksheets.Count == 0) book.Worksheets.Add("Sheet1");
            var output = new MemoryStream();
            book.SaveAs(output);
            output.Position = 0;
            return new FileStreamResult(output, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet")
            {
                FileDownloadName = (settings.FileName ?? "workbook") + ".xlsx"
            };
        }
    }
}
