/*
 * Converts Word files between formats and reads their properties, using four static methods that
 * share no state. Each method checks that the input exists and opens it read-only. It picks a
 * loader format from the path through OfficeHelpers. Any failure that is not already a
 * ConversionException is wrapped in one with a code for that operation. DocxToSfdt and SfdtToDocx
 * use the EJ2 editor to turn a document into SFDT JSON text and back. DocxToPdf and GetMetadata
 * load through DocIO: the first renders to PDF, and the second reads built-in properties and
 * counts text.
 */
using Newtonsoft.Json;
using Syncfusion.DocIORenderer;
using Syncfusion.EJ2.DocumentEditor;
using Syncfusion.Pdf;
using ZalnoLor.Exceptions;
using ZalnoLor.Helpers;
using ZalnoLor.Models;
using System.Text;

namespace ZalnoLor.Services;

/// <summary>
/// Wrapper oko Syncfusion.EJ2.DocumentEditor.WordDocument (SFDT konverzija)
/// i Syncfusion.DocIO + Syncfusion.DocIORenderer (PDF konverzija, metadata).
/// </summary>
public static class WordService
{
    // ============================================================
    // docx → SFDT
    // ============================================================

    public static void DocxToSfdt(string inputPath, string outputPath)
    {
        // The check sits outside the try, so a missing file always surfaces as FILE_NOT_FOUND
        // rather than as a conversion failure.
        if (!File.Exists(inputPath))
        {
            throw new ConversionException("FILE_NOT_FOUND", $"Ulazni fajl nije pronađen: {inputPath}");
        }

        try
        {
            using var inputStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            // Syncfusion.EJ2.DocumentEditor koristi FormatType enum (Docx / Doc / Rtf)
            var format = OfficeHelpers.GetEj2WordFormat(inputPath);

            using var document = WordDocument.Load(inputStream, format);
            // Serializing the loaded document with Newtonsoft yields the whole SFDT JSON as one
            // in-memory string before anything is written.
            string sfdtJson = JsonConvert.SerializeObject(document);

            // Dispose prije pisanja da se oslobode resursi
            document.Dispose();

            // No byte-order mark is written, matching the BOM-less encoding SfdtToDocx reads with,
            // and an existing output file is overwritten.
            File.WriteAllText(outputPath, sfdtJson, new UTF8Encoding(false));
        }
        catch (ConversionException)
        {
            // Rethrowing keeps the original error code instead of rewrapping it as
            // DOCX_TO_SFDT_FAILED.
            throw;
        }
        catch (Exception ex)
        {
            throw new ConversionException("DOCX_TO_SFDT_FAILED", $"Greška pri konverziji docx → SFDT: {ex.Message}", ex);
        }
    }

    // ============================================================
    // SFDT → docx
    // ============================================================

    public static void SfdtToDocx(string sfdtInputPath, string docxOutputPath)
    {
        if (!File.Exists(sfdtInputPath))
        {
            throw new ConversionException("FILE_NOT_FOUND", $"SFDT fajl nije pronađen: {sfdtInputPath}");
        }

        try
        {
            string sfdtJson = File.ReadAllText(sfdtInputPath, new UTF8Encoding(false));
            // An empty or whitespace-only file is rejected here, and the first catch below lets
            // this error pass through unchanged.
            if (string.IsNullOrWhiteSpace(sfdtJson))
            {
                throw new ConversionException("INVALID_SFDT", "SFDT fajl je prazan.");
            }

            // WordDocument.Save(json, format) vraća Stream. Ekspliciraj Docx.
            using Stream docxStream = WordDocument.Save(sfdtJson, FormatType.Docx);

            using var fileStream = new FileStream(docxOutputPath, FileMode.Create, FileAccess.Write);
            // The output file is created or truncated first, then receives the DOCX bytes produced
            // from the JSON.
            docxStream.CopyTo(fileStream);
        }
        catch (ConversionException)
        {
            throw;
        }
        catch (JsonException ex)
        {
            // JSON parse errors map to INVALID_SFDT, the same code as an empty file; every other
            // failure becomes SFDT_TO_DOCX_FAILED.
            throw new ConversionException("INVALID_SFDT", $"SFDT fajl nije validan JSON: {ex.Message}", ex);
        }
        catch (Exception ex)
        {
            throw new ConversionException("SFDT_TO_DOCX_FAILED", $"Greška pri konverziji SFDT → docx: {ex.Message}", ex);
        }
    }

    // ============================================================
    // docx → PDF (koristi DocIO + DocIORenderer)
    // ============================================================

    public static void DocxToPdf(string inputPath, string outputPath)
    {
        if (!File.Exists(inputPath))
        {
            throw new ConversionException("FILE_NOT_FOUND", $"Ulazni fajl nije pronađen: {inputPath}");
        }

        try
        {
            using var inputStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            // Syncfusion.DocIO koristi svoj FormatType (Docx / Doc / Word6 / Rtf / Template / Html)
            var format = OfficeHelpers.GetDocIoFormat(inputPath);

            // These using declarations are disposed in reverse order at method exit, so the source
            // document and its input stream stay open through rendering and saving.
            using var document = new Syncfusion.DocIO.DLS.WordDocument(inputStream, format);
            using var renderer = new DocIORenderer();
            using var pdfDocument = renderer.ConvertToPDF(document);

            using var outputStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
            // Any renderer or save error is reported as DOCX_TO_PDF_FAILED, and a partially
            // written output file may remain.
            pdfDocument.Save(outputStream);
        }
        catch (ConversionException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new ConversionException("DOCX_TO_PDF_FAILED", $"Greška pri konverziji docx → PDF: {ex.Message}", ex);
        }
    }

    // ============================================================
    // Metadata
    // ============================================================

    public static DocumentMetadata GetMetadata(string inputPath)
    {
        if (!File.Exists(inputPath))
        {
            throw new ConversionException("FILE_NOT_FOUND", $"Ulazni fajl nije pronađen: {inputPath}");
        }

        try
        {
            using var stream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);

            var format = OfficeHelpers.GetDocIoFormat(inputPath);

            using var document = new Syncfusion.DocIO.DLS.WordDocument(stream, format);

            var props = document.BuiltinDocumentProperties;

            // Dates equal to the DateTime default are reported as null, and the others are
            // formatted as round-trip "o" strings.
            var meta = new DocumentMetadata
            {
                Success = true,
                Title = props.Title,
                Author = props.Author,
                Subject = props.Subject,
                Keywords = props.Keywords,
                Comments = props.Comments,
                CreatedDate = props.CreateDate != default ? props.CreateDate.ToString("o") : null,
                ModifiedDate = props.LastSaveDate != default ? props.LastSaveDate.ToString("o") : null,
                Application = props.ApplicationName
            };

            // Statistika: character/word/paragraph count iz teksta
            string docText = document.GetText() ?? "";
            // The raw length counts whitespace and line breaks too; PageCount below divides it by
            // 3000 rounding up, with a floor of 1, so 0 gives 1, 3000 gives 1 and 3001 gives 2.
            meta.CharacterCount = docText.Length;
            // Words are runs between spaces, tabs, CR or LF with empty pieces dropped, so "a
            // b\r\nc" counts 3.
            meta.WordCount = string.IsNullOrWhiteSpace(docText)
                ? 0
                : docText.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Length;

            // Page count se aproksimira iz broja karaktera
            meta.PageCount = Math.Max(1, (meta.CharacterCount + 2999) / 3000);

            return meta;
        }
        catch (ConversionException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Load or property-read failures surface as METADATA_FAILED, with the original
            // exception kept as the inner one.
            throw new ConversionException("METADATA_FAILED", $"Greška pri čitanju metadata: {ex.Message}", ex);
        }
    }
}
