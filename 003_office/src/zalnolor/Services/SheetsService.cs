/*
 * Converts .xlsx workbooks to and from the JSON used by the Syncfusion EJ2 Spreadsheet, renders
 * them to PDF, and reads their metadata. The JSON paths go through the EJ2 Workbook.Open and
 * Workbook.Save calls, which take ASP.NET Core request types. The PDF and metadata paths open the
 * file with an XlsIO ExcelEngine instead. Every method checks first that its input exists, and any
 * failure other than a ConversionException becomes one with a method-specific code, so callers
 * only handle that one type.
 */
using ZalnoLor.Exceptions;
using ZalnoLor.Helpers;
using ZalnoLor.Models;
using Microsoft.AspNetCore.Http;
using Syncfusion.EJ2.Spreadsheet;
using Syncfusion.XlsIO;
using Syncfusion.XlsIORenderer;

namespace ZalnoLor.Services;

/// <summary>
/// Excel porcelanske operacije preko Syncfusion.XlsIO paketa:
/// xlsx → EJ2 Spreadsheet JSON (round-trip editor), EJ2 JSON → xlsx,
/// xlsx → pdf (XlsIORenderer), xlsx metadata (XlsIO).
/// </summary>
public static class SheetsService
{
    /// <summary>Konvertuje .xlsx u Syncfusion Spreadsheet Editor (EJ2) JSON format.</summary>
    public static void XlsxToSfjson(string inputPath, string outputPath)
    {
        if (!File.Exists(inputPath))
            throw new ConversionException("FILE_NOT_FOUND", $"Ulazni fajl nije pronađen: {inputPath}");

        try
        {
            using var fileStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Workbook.Open reads an uploaded form file, so the disk stream is wrapped as one
            // covering the whole file from offset 0, under the field name "file" and the input's
            // file name.
            var formFile = new FormFile(fileStream, 0, fileStream.Length, "file", Path.GetFileName(inputPath));

            var openRequest = new OpenRequest
            {
                File = formFile
            };

            // The whole spreadsheet model comes back as a single JSON string held in memory before
            // anything is written.
            string json = Workbook.Open(openRequest);

            // UTF8Encoding(false) writes UTF-8 without a byte-order mark, and SfjsonToXlsx reads
            // with the same encoding.
            File.WriteAllText(outputPath, json, new System.Text.UTF8Encoding(false));
        }
        catch (ConversionException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new ConversionException("XLSX_TO_SFJSON_FAILED",
                $"Greška pri konverziji xlsx → EJ2 JSON: {ex.Message}", ex);
        }
    }

    /// <summary>Konvertuje Syncfusion Spreadsheet Editor (EJ2) JSON nazad u .xlsx format.</summary>
    public static void SfjsonToXlsx(string jsonInputPath, string xlsxOutputPath)
    {
        if (!File.Exists(jsonInputPath))
            throw new ConversionException("FILE_NOT_FOUND", $"EJ2 JSON fajl nije pronađen: {jsonInputPath}");

        try
        {
            string jsonString = File.ReadAllText(jsonInputPath, new System.Text.UTF8Encoding(false));

            // This is thrown inside the try but passed through by the ConversionException catch,
            // so an empty or whitespace-only file reports INVALID_SFJSON.
            if (string.IsNullOrWhiteSpace(jsonString))
                throw new ConversionException("INVALID_SFJSON", "EJ2 JSON fajl je prazan.");

            var saveSettings = new SaveSettings();

            // Every writable string property of SaveSettings that is still null after construction
            // is set to "{}", so none reaches Workbook.Save as null. JSONData and FileName are
            // assigned afterwards and do not keep that value.
            foreach (var prop in typeof(SaveSettings).GetProperties())
            {
                if (prop.CanWrite && prop.PropertyType == typeof(string) && prop.GetValue(saveSettings) == null)
                {
                    prop.SetValue(saveSettings, "{}");
                }
            }

            saveSettings.JSONData = jsonString;
            // The name comes from the output path without its extension, so out/report.xlsx gives
            // report, while the bytes are still written to the full xlsxOutputPath below.
            saveSettings.FileName = Path.GetFileNameWithoutExtension(xlsxOutputPath);
            saveSettings.SaveType = SaveType.Xlsx;

            // A null result becomes an InvalidOperationException, which the last catch reports as
            // SFJSON_TO_XLSX_FAILED.
            var fileStreamResult = Workbook.Save(saveSettings) ?? throw new InvalidOperationException("Workbook.Save nije vratio FileStreamResult");

            using var fs = new FileStream(xlsxOutputPath, FileMode.Create, FileAccess.Write);
            fileStreamResult.FileStream.CopyTo(fs);
            // The stream returned by Workbook.Save is disposed here, once its contents have been
            // copied into the output file.
            fileStreamResult.FileStream.Dispose();
        }
        catch (ConversionException)
        {
            throw;
        }
        catch (Newtonsoft.Json.JsonException jsonEx)
        {
            // A Newtonsoft.Json error is reported with the same INVALID_SFJSON code as an empty
            // file, rather than with the generic conversion code.
            throw new ConversionException("INVALID_SFJSON",
                $"EJ2 JSON fajl nije validan JSON: {jsonEx.Message}", jsonEx);
        }
        catch (Exception ex)
        {
            throw new ConversionException("SFJSON_TO_XLSX_FAILED",
                $"Greška pri konverziji EJ2 JSON → xlsx: {ex.Message}", ex);
        }
    }

    /// <summary>Očitava .xlsx i export-uje PDF kroz Syncfusion XlsIORenderer.</summary>
    public static void XlsxToPdf(string inputPath, string outputPath)
    {
        if (!File.Exists(inputPath))
            throw new ConversionException("FILE_NOT_FOUND", $"Ulazni fajl nije pronađen: {inputPath}");

        try
        {
            // Using declarations release in reverse order, so the engine is disposed at method
            // end, after the PDF has been saved and the streams closed.
            using var engine = new ExcelEngine();
            var application = engine.Excel;

            using var inputStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var workbook = application.Workbooks.Open(inputStream);

            var renderer = new XlsIORenderer();
            using var pdfDocument = renderer.ConvertToPDF(workbook);

            using var outputStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
            pdfDocument.Save(outputStream);
        }
        catch (ConversionException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new ConversionException("XLSX_TO_PDF_FAILED",
                $"Greška pri konverziji xlsx → PDF: {ex.Message}", ex);
        }
    }

    /// <summary>Čita metadata iz .xlsx kroz Syncfusion BuiltInDocumentProperties.</summary>
    public static WorkbookMetadata GetMetadata(string inputPath)
    {
        if (!File.Exists(inputPath))
            throw new ConversionException("FILE_NOT_FOUND", $"Ulazni fajl nije pronađen: {inputPath}");

        try
        {
            using var engine = new ExcelEngine();
            var application = engine.Excel;

            using var inputStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var workbook = application.Workbooks.Open(inputStream);

            var props = workbook.BuiltInDocumentProperties;

            var sheetNames = new List<string>();
            int totalRows = 0;
            int maxCols = 0;

            foreach (IWorksheet ws in workbook.Worksheets)
            {
                sheetNames.Add(ws.Name);
                // Rows are summed across sheets and columns take the maximum, so used ranges
                // ending at row 10, column 3 and at row 5, column 7 give RowCount 15 and
                // ColumnCount 7. LastRow is the last used row number, so a sheet with data only in
                // rows 3 to 10 still adds 10.
                totalRows += ws.UsedRange.LastRow;
                if (ws.UsedRange.LastColumn > maxCols)
                    maxCols = ws.UsedRange.LastColumn;
            }

            return new WorkbookMetadata
            {
                Success = true,
                Title = props.Title,
                Author = props.Author,
                Subject = props.Subject,
                Keywords = props.Keywords,
                Comments = props.Comments,
                CreatedDate = props.CreationDate != default ? props.CreationDate.ToString("o") : null,
                ModifiedDate = props.LastSaveDate != default ? props.LastSaveDate.ToString("o") : null,
                Application = props.ApplicationName,
                SheetCount = workbook.Worksheets.Count,
                SheetNames = sheetNames.ToArray(),
                RowCount = totalRows,
                ColumnCount = maxCols,
            };
        }
        catch (ConversionException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new ConversionException("METADATA_FAILED",
                $"Greška pri čitanju metadata: {ex.Message}", ex);
        }
    }
}
