/*
 * Command-line entry point that turns one flag and one or two paths into a call on WordService,
 * SheetsService or PresentationService, then reports the outcome through OfficeHelpers. Main
 * registers the Syncfusion license and matches the first argument case-insensitively against
 * eleven commands. It passes the whole args array to the matching handler. Each handler checks
 * only the argument count and runs the service. On success it reports the output path, or for the
 * three info commands prints the metadata object as JSON. A ConversionException keeps its own
 * error code, while any other exception gets a code fixed per command.
 */
using System.Text.Json;
using ZalnoLor.Exceptions;
using ZalnoLor.Helpers;
using ZalnoLor.Models;
using ZalnoLor.Serialization;
using ZalnoLor.Services;
using Syncfusion.Licensing;

namespace ZalnoLor;

/// <summary>
/// ZalnoLor — spojeni binarij za docx/xlsx/pptx konverzije.
/// Word: DocxToSfdt, SfdtToDocx, DocxToPdf, DocxInfo (Syncfusion.DocIO).
/// Excel: XlsxToSfjson, SfjsonToXlsx, XlsxToPdf, XlsxInfo (Syncfusion.XlsIO).
/// PowerPoint: PptxToPdf, PptxToImages, PptxInfo (Syncfusion.Presentation).
/// </summary>
internal class Program
{
    private static void Main(string[] args)
    {
        // The license is registered before anything else, including help output, so every service
        // call below runs after registration.
        RegisterLicense();

        // An empty argument list shows help instead of failing, and because the comparison uses
        // ToLower, --HELP and --Help match as well.
        if (args.Length == 0 || args[0].ToLower() == "--help")
        {
            ShowHelp();
            return;
        }

        // Lowercasing means "--DOCX-TO-PDF a.docx b.pdf" dispatches to HandleDocxToPdf exactly
        // like the lowercase form, while the file paths in args[1] and args[2] keep their case.
        switch (args[0].ToLower())
        {
            case "--docx-to-sfdt":
                HandleDocxToSfdt(args);
                break;
            case "--sfdt-to-docx":
                HandleSfdtToDocx(args);
                break;
            case "--docx-to-pdf":
                HandleDocxToPdf(args);
                break;
            case "--docx-info":
                HandleDocxInfo(args);
                break;
            case "--xlsx-to-sfjson":
                HandleXlsxToSfjson(args);
                break;
            case "--sfjson-to-xlsx":
                HandleSfjsonToXlsx(args);
                break;
            case "--xlsx-to-pdf":
                HandleXlsxToPdf(args);
                break;
            case "--xlsx-info":
                HandleXlsxInfo(args);
                break;
            case "--pptx-to-pdf":
                HandlePptxToPdf(args);
                break;
            case "--pptx-to-images":
                HandlePptxToImages(args);
                break;
            case "--pptx-info":
                HandlePptxInfo(args);
                break;
            // Any first argument not listed above, including one without the leading dashes, lands
            // here and reports VALIDATION_INVALID_ARGS, and nothing is converted.
            default:
                OfficeHelpers.WriteError("VALIDATION_INVALID_ARGS",
                    $"Nepoznata komanda: {args[0]}. Koristite --help za listu komandi.");
                break;
        }
    }

    /// <summary>CLI: docx (bilo koja verzija) → sfdt JSON.</summary>
    private static void HandleDocxToSfdt(string[] args)
    {
        // Three entries are required: the command at index 0, the input at 1 and the output at 2.
        // Further arguments are ignored, and nothing here checks that the paths exist.
        if (args.Length < 3)
        {
            OfficeHelpers.WriteError("VALIDATION_INVALID_ARGS",
                "Korišćenje: zalnolor --docx-to-sfdt ULAZ.docx IZLAZ.json");
            return;
        }
        try
        {
            // The path reported on success is the one taken from args[2], not anything returned by
            // the service.
            WordService.DocxToSfdt(args[1], args[2]);
            OfficeHelpers.WriteSuccess(args[2], "Konverzija u SFDT uspešna.");
        }
        catch (ConversionException ex)
        {
            // A ConversionException carries a code chosen by the service, such as FILE_NOT_FOUND,
            // so that code is passed on unchanged.
            OfficeHelpers.WriteError(ex.ErrorCode, ex.Message);
        }
        catch (Exception ex)
        {
            // Only exceptions that are not ConversionException reach this point, including any
            // thrown by WriteSuccess itself, and they all share this command's fallback code.
            OfficeHelpers.WriteError("DOCX_TO_SFDT_FAILED", ex.Message);
        }
    }

    /// <summary>CLI: SFDT JSON → docx.</summary>
    private static void HandleSfdtToDocx(string[] args)
    {
        if (args.Length < 3)
        {
            OfficeHelpers.WriteError("VALIDATION_INVALID_ARGS",
                "Korišćenje: zalnolor --sfdt-to-docx ULAZ.json IZLAZ.docx");
            return;
        }
        try
        {
            WordService.SfdtToDocx(args[1], args[2]);
            OfficeHelpers.WriteSuccess(args[2], "Konverzija u docx uspešna.");
        }
        catch (ConversionException ex)
        {
            OfficeHelpers.WriteError(ex.ErrorCode, ex.Message);
        }
        catch (Exception ex)
        {
            OfficeHelpers.WriteError("SFDT_TO_DOCX_FAILED", ex.Message);
        }
    }

    /// <summary>CLI: docx → pdf.</summary>
    private static void HandleDocxToPdf(string[] args)
    {
        if (args.Length < 3)
        {
            OfficeHelpers.WriteError("VALIDATION_INVALID_ARGS",
                "Korišćenje: zalnolor --docx-to-pdf ULAZ.docx IZLAZ.pdf");
            return;
        }
        try
        {
            WordService.DocxToPdf(args[1], args[2]);
            OfficeHelpers.WriteSuccess(args[2], "Konverzija u PDF uspešna.");
        }
        catch (ConversionException ex)
        {
            OfficeHelpers.WriteError(ex.ErrorCode, ex.Message);
        }
        catch (Exception ex)
        {
            OfficeHelpers.WriteError("DOCX_TO_PDF_FAILED", ex.Message);
        }
    }

    /// <summary>CLI: docx → metadata JSON na stdout.</summary>
    private static void HandleDocxInfo(string[] args)
    {
        // Info commands need only the command and an input path, so two entries are enough.
        if (args.Length < 2)
        {
            OfficeHelpers.WriteError("VALIDATION_INVALID_ARGS",
                "Korišćenje: zalnolor --docx-info ULAZ.docx");
            return;
        }
        try
        {
            var info = WordService.GetMetadata(args[1]);
            // The metadata goes straight to standard output as JSON, using the serializer's
            // generated type info from AppJsonContext, so WriteSuccess is not called on this path.
            Console.WriteLine(JsonSerializer.Serialize(info, AppJsonContext.Default.DocumentMetadata));
        }
        catch (ConversionException ex)
        {
            OfficeHelpers.WriteError(ex.ErrorCode, ex.Message);
        }
        catch (Exception ex)
        {
            // The info commands for all three formats share the METADATA_FAILED fallback code, so
            // that code alone does not show which format failed.
            OfficeHelpers.WriteError("METADATA_FAILED", ex.Message);
        }
    }

    /// <summary>CLI: xlsx → EJ2 Spreadsheet JSON.</summary>
    private static void HandleXlsxToSfjson(string[] args)
    {
        if (args.Length < 3)
        {
            OfficeHelpers.WriteError("VALIDATION_INVALID_ARGS",
                "Korišćenje: zalnolor --xlsx-to-sfjson ULAZ.xlsx IZLAZ.json");
            return;
        }
        try
        {
            SheetsService.XlsxToSfjson(args[1], args[2]);
            OfficeHelpers.WriteSuccess(args[2], "Konverzija u EJ2 JSON uspešna.");
        }
        catch (ConversionException ex)
        {
            OfficeHelpers.WriteError(ex.ErrorCode, ex.Message);
        }
        catch (Exception ex)
        {
            OfficeHelpers.WriteError("XLSX_TO_SFJSON_FAILED", ex.Message);
        }
    }

    /// <summary>CLI: EJ2 Spreadsheet JSON → xlsx.</summary>
    private static void HandleSfjsonToXlsx(string[] args)
    {
        if (args.Length < 3)
        {
            OfficeHelpers.WriteError("VALIDATION_INVALID_ARGS",
                "Korišćenje: zalnolor --sfjson-to-xlsx ULAZ.json IZLAZ.xlsx");
            return;
        }
        try
        {
            SheetsService.SfjsonToXlsx(args[1], args[2]);
            OfficeHelpers.WriteSuccess(args[2], "Konverzija u xlsx uspešna.");
        }
        catch (ConversionException ex)
        {
            OfficeHelpers.WriteError(ex.ErrorCode, ex.Message);
        }
        catch (Exception ex)
        {
            OfficeHelpers.WriteError("SFJSON_TO_XLSX_FAILED", ex.Message);
        }
    }

    /// <summary>CLI: xlsx → pdf.</summary>
    private static void HandleXlsxToPdf(string[] args)
    {
        if (args.Length < 3)
        {
            OfficeHelpers.WriteError("VALIDATION_INVALID_ARGS",
                "Korišćenje: zalnolor --xlsx-to-pdf ULAZ.xlsx IZLAZ.pdf");
            return;
        }
        try
        {
            SheetsService.XlsxToPdf(args[1], args[2]);
            OfficeHelpers.WriteSuccess(args[2], "Konverzija u PDF uspešna.");
        }
        catch (ConversionException ex)
        {
            OfficeHelpers.WriteError(ex.ErrorCode, ex.Message);
        }
        catch (Exception ex)
        {
            OfficeHelpers.WriteError("XLSX_TO_PDF_FAILED", ex.Message);
        }
    }

    /// <summary>CLI: xlsx → metadata JSON na stdout.</summary>
    private static void HandleXlsxInfo(string[] args)
    {
        if (args.Length < 2)
        {
            OfficeHelpers.WriteError("VALIDATION_INVALID_ARGS",
                "Korišćenje: zalnolor --xlsx-info ULAZ.xlsx");
            return;
        }
        try
        {
            var info = SheetsService.GetMetadata(args[1]);
            // The workbook metadata printed here carries the sheet names and the row and column
            // figures computed in SheetsService.GetMetadata.
            Console.WriteLine(JsonSerializer.Serialize(info, AppJsonContext.Default.WorkbookMetadata));
        }
        catch (ConversionException ex)
        {
            OfficeHelpers.WriteError(ex.ErrorCode, ex.Message);
        }
        catch (Exception ex)
        {
            OfficeHelpers.WriteError("METADATA_FAILED", ex.Message);
        }
    }

    /// <summary>CLI: pptx → pdf.</summary>
    private static void HandlePptxToPdf(string[] args)
    {
        if (args.Length < 3)
        {
            OfficeHelpers.WriteError("VALIDATION_INVALID_ARGS",
                "Korišćenje: zalnolor --pptx-to-pdf ULAZ.pptx IZLAZ.pdf");
            return;
        }
        try
        {
            PresentationService.PptxToPdf(args[1], args[2]);
            OfficeHelpers.WriteSuccess(args[2], "Konverzija u PDF uspešna.");
        }
        catch (ConversionException ex)
        {
            OfficeHelpers.WriteError(ex.ErrorCode, ex.Message);
        }
        catch (Exception ex)
        {
            OfficeHelpers.WriteError("PPTX_TO_PDF_FAILED", ex.Message);
        }
    }

    /// <summary>CLI: pptx → output folder sa PNG slikama (jedna po slajdu).</summary>
    private static void HandlePptxToImages(string[] args)
    {
        // The second path is a directory rather than a file, and it is what gets reported as the
        // output location on success.
        if (args.Length < 3)
        {
            OfficeHelpers.WriteError("VALIDATION_INVALID_ARGS",
                "Korišćenje: zalnolor --pptx-to-images ULAZ.pptx IZLAZ_DIR");
            return;
        }
        try
        {
            // The service returns the number of slides, which is also the number of PNG files
            // written, and that count is embedded in the success message.
            int count = PresentationService.PptxToImages(args[1], args[2]);
            OfficeHelpers.WriteSuccess(args[2], $"Renderovano {count} slajdova kao PNG slike.");
        }
        catch (ConversionException ex)
        {
            OfficeHelpers.WriteError(ex.ErrorCode, ex.Message);
        }
        catch (Exception ex)
        {
            OfficeHelpers.WriteError("PPTX_TO_IMAGES_FAILED", ex.Message);
        }
    }

    /// <summary>CLI: pptx → metadata JSON na stdout.</summary>
    private static void HandlePptxInfo(string[] args)
    {
        if (args.Length < 2)
        {
            OfficeHelpers.WriteError("VALIDATION_INVALID_ARGS",
                "Korišćenje: zalnolor --pptx-info ULAZ.pptx");
            return;
        }
        try
        {
            var info = PresentationService.GetMetadata(args[1]);
            // Besides the document properties, the printed object includes the slide count read by
            // PresentationService.GetMetadata.
            Console.WriteLine(JsonSerializer.Serialize(info, AppJsonContext.Default.PresentationMetadata));
        }
        catch (ConversionException ex)
        {
            OfficeHelpers.WriteError(ex.ErrorCode, ex.Message);
        }
        catch (Exception ex)
        {
            OfficeHelpers.WriteError("METADATA_FAILED", ex.Message);
        }
    }

    /// <summary>
    /// Registers the key with the Syncfusion licensing provider, and Main calls this once before
    /// handling any command.
    /// </summary>
    private static void RegisterLicense()
    {
        SyncfusionLicenseProvider.RegisterLicense(
            "YOUR-SYNCFUSION-LICENSE-KEY");
    }

    /// <summary>
    /// The text printed here is not derived from the switch in Main, so adding or renaming a
    /// command means editing both places.
    /// </summary>
    private static void ShowHelp()
    {
        Console.WriteLine("ZalnoLor — Word + Excel + PowerPoint konverter");
        Console.WriteLine("Spojeni binarij za docx/xlsx/pptx konverzije.");
        Console.WriteLine();
        Console.WriteLine("Word komande:");
        Console.WriteLine("  --docx-to-sfdt ULAZ.docx IZLAZ.json    docx → SFDT (Document Editor)");
        Console.WriteLine("  --sfdt-to-docx ULAZ.json IZLAZ.docx    SFDT → docx");
        Console.WriteLine("  --docx-to-pdf  ULAZ.docx IZLAZ.pdf     Word → PDF");
        Console.WriteLine("  --docx-info    ULAZ.docx               Word metadata");
        Console.WriteLine();
        Console.WriteLine("Excel komande:");
        Console.WriteLine("  --xlsx-to-sfjson ULAZ.xlsx IZLAZ.json   xlsx → EJ2 Spreadsheet JSON");
        Console.WriteLine("  --sfjson-to-xlsx ULAZ.json IZLAZ.xlsx   EJ2 JSON → xlsx");
        Console.WriteLine("  --xlsx-to-pdf    ULAZ.xlsx IZLAZ.pdf    Excel → PDF");
        Console.WriteLine("  --xlsx-info      ULAZ.xlsx              Excel metadata");
        Console.WriteLine();
        Console.WriteLine("PowerPoint komande:");
        Console.WriteLine("  --pptx-to-pdf    ULAZ.pptx IZLAZ.pdf    PowerPoint → PDF");
        Console.WriteLine("  --pptx-to-images ULAZ.pptx IZLAZ_DIR    PowerPoint → PNG po slajdu");
        Console.WriteLine("  --pptx-info      ULAZ.pptx              PowerPoint metadata");
    }
}
