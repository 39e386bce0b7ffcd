/*
 * Converts a .pptx file to a PDF, to one PNG per slide, or to a metadata object, using
 * Syncfusion.Presentation. Each public method first checks that the input exists and has a pptx
 * extension, then opens it through a read-only shared stream. Any failure other than a
 * ConversionException is wrapped in one with a method-specific code. The two rendering paths
 * attach a PresentationRenderer before converting, while the metadata path only reads properties
 * and skips it.
 */
using ZalnoLor.Exceptions;
using ZalnoLor.Helpers;
using ZalnoLor.Models;
using Syncfusion.Presentation;
using Syncfusion.PresentationRenderer;

namespace ZalnoLor.Services;

/// <summary>
/// PowerPoint porcelanske operacije preko Syncfusion.Presentation.Portable paketa:
/// pptx → pdf (PresentationToPdfConverter), pptx → PNG slike po slajdu,
/// pptx metadata.
/// </summary>
public static class PresentationService
{
    /// <summary>Očitava .pptx i export-uje PDF kroz Syncfusion PresentationToPdfConverter.</summary>
    public static void PptxToPdf(string inputPath, string outputPath)
    {
        // A missing file is reported with FILE_NOT_FOUND before any stream is opened.
        if (!File.Exists(inputPath))
            throw new ConversionException("FILE_NOT_FOUND", $"Ulazni fajl nije pronađen: {inputPath}");

        OfficeHelpers.ValidatePptxExtension(inputPath);

        try
        {
            // FileShare.Read lets other readers keep the file open during the conversion.
            using var inputStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var presentation = Presentation.Open(inputStream);
            // The renderer is attached before conversion so that the slides can be drawn into the
            // PDF.
            presentation.PresentationRenderer = new PresentationRenderer();

            using var pdfDocument = PresentationToPdfConverter.Convert(presentation);

            // FileMode.Create overwrites an existing output file, and because using declarations
            // dispose in reverse order, this stream closes before the PDF document and the
            // presentation.
            using var outputStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
            pdfDocument.Save(outputStream);
        }
        catch (ConversionException)
        {
            // The exception is rethrown as it is, so the generic catch below does not replace its
            // code.
            throw;
        }
        catch (Exception ex)
        {
            throw new ConversionException("PPTX_TO_PDF_FAILED",
                $"Greška pri konverziji pptx → PDF: {ex.Message}", ex);
        }
    }

    /// <summary>Renderuje svaki slajd u PNG sliku u output foldu. Vraća broj generisanih slika.</summary>
    public static int PptxToImages(string inputPath, string outputDir)
    {
        if (!File.Exists(inputPath))
            throw new ConversionException("FILE_NOT_FOUND", $"Ulazni fajl nije pronađen: {inputPath}");

        OfficeHelpers.ValidatePptxExtension(inputPath);

        try
        {
            // Creates the folder and any missing parents. An existing folder is reused, and older
            // files in it stay unless a new slide image overwrites them.
            Directory.CreateDirectory(outputDir);

            using var inputStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var presentation = Presentation.Open(inputStream);
            presentation.PresentationRenderer = new PresentationRenderer();

            int slideCount = presentation.Slides.Count;
            for (int i = 0; i < slideCount; i++)
            {
                using var image = presentation.Slides[i].ConvertToImage(ExportImageFormat.Png);
                // D3 pads the one-based slide number to three digits, so index 0 becomes
                // slide-001.png and index 11 becomes slide-012.png; from slide 1000 on, the name
                // simply grows to four digits.
                string fileName = $"slide-{i + 1:D3}.png";
                string filePath = Path.Combine(outputDir, fileName);
                // Each image stream and file handle is disposed at the end of its own iteration,
                // so only one slide image is held at a time.
                using var fs = new FileStream(filePath, FileMode.Create, FileAccess.Write);
                image.CopyTo(fs);
            }

            // A presentation with no slides still creates the folder and returns 0.
            return slideCount;
        }
        catch (ConversionException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new ConversionException("PPTX_TO_IMAGES_FAILED",
                $"Greška pri renderovanju slajdova u slike: {ex.Message}", ex);
        }
    }

    /// <summary>Čita metadata iz .pptx kroz Syncfusion BuiltInDocumentProperties.</summary>
    public static PresentationMetadata GetMetadata(string inputPath)
    {
        if (!File.Exists(inputPath))
            throw new ConversionException("FILE_NOT_FOUND", $"Ulazni fajl nije pronađen: {inputPath}");

        OfficeHelpers.ValidatePptxExtension(inputPath);

        try
        {
            using var inputStream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var presentation = Presentation.Open(inputStream);

            var props = presentation.BuiltInDocumentProperties;

            return new PresentationMetadata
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
                Company = props.Company,
                SlideCount = presentation.Slides.Count,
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
