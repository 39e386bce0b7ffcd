/*
 * Maps a path's extension to the format enums of the Syncfusion DocumentEditor and DocIO
 * libraries, rejects non-PowerPoint extensions, and prints one JSON status line to standard
 * output. Rejected input raises ConversionException with UNSUPPORTED_FORMAT; WriteError and
 * WriteSuccess share the ErrorResponse shape, differing in Success and in which fields they fill.
 */
using System.Text.Json;
using ZalnoLor.Exceptions;
using ZalnoLor.Models;
using ZalnoLor.Serialization;
using Syncfusion.EJ2.DocumentEditor;

namespace ZalnoLor.Helpers;

/// <summary>
/// Konverzija path ekstenzije u FormatType za DocumentEditor i DocIO.
/// </summary>
public static class OfficeHelpers
{
    /// <summary>
    /// DocumentEditor FormatType za datu ekstenziju.
    /// </summary>
    public static FormatType GetEj2WordFormat(string path)
    {
        // Lowercasing makes "Report.DOCX" map like ".docx"; a path without an extension yields an
        // empty string, which falls through to the throwing default.
        var ext = Path.GetExtension(path)?.ToLowerInvariant() ?? "";
        // Macro-enabled and template variants share the base format, .xml maps to WordML, and
        // anything else throws instead of guessing.
        return ext switch
        {
            ".docx" or ".docm" or ".dotx" or ".dotm" => FormatType.Docx,
            ".doc" or ".dot" => FormatType.Doc,
            ".rtf" => FormatType.Rtf,
            ".txt" => FormatType.Txt,
            ".xml" => FormatType.WordML,
            _ => throw new ConversionException(ErrorCodes.UNSUPPORTED_FORMAT,
                $"Format {ext} nije podržan. Podržani: .docx, .doc, .rtf, .txt, .xml")
        };
    }

    /// <summary>
    /// DocIO FormatType za datu ekstenziju (ostalo se tretira kao ODT).
    /// </summary>
    public static Syncfusion.DocIO.FormatType GetDocIoFormat(string path)
    {
        var ext = Path.GetExtension(path)?.ToLowerInvariant() ?? "";
        // Unlike GetEj2WordFormat, this never throws: any unlisted extension, including .xml or an
        // empty one, is treated as ODT.
        return ext switch
        {
            ".docx" or ".docm" or ".dotx" or ".dotm" => Syncfusion.DocIO.FormatType.Docx,
            ".doc" or ".dot" => Syncfusion.DocIO.FormatType.Doc,
            ".rtf" => Syncfusion.DocIO.FormatType.Rtf,
            ".txt" => Syncfusion.DocIO.FormatType.Txt,
            _ => Syncfusion.DocIO.FormatType.Odt
        };
    }

    /// <summary>
    /// Provjera da je ekstenzija podržan PowerPoint format.
    /// </summary>
    public static void ValidatePptxExtension(string path)
    {
        var ext = Path.GetExtension(path)?.ToLowerInvariant() ?? "";
        // Only these six extensions pass, so legacy .ppt is rejected.
        if (ext != ".pptx" && ext != ".pptm" && ext != ".potx" && ext != ".potm" && ext != ".ppsx" && ext != ".ppsm")
            throw new ConversionException(ErrorCodes.UNSUPPORTED_FORMAT,
                $"Format {ext} nije podržan. Podržani: .pptx, .pptm, .potx, .potm, .ppsx, .ppsm");
    }

    public static void WriteError(string errorCode, string message)
    {
        Console.WriteLine(JsonSerializer.Serialize(new ErrorResponse
        {
            Success = false, ErrorCode = errorCode, Message = message
        }, AppJsonContext.Default.ErrorResponse));
    }

    /// <summary>
    /// Reuses ErrorResponse for success; ErrorCode is not assigned and message defaults to null.
    /// </summary>
    public static void WriteSuccess(string? outputPath, string? message = null)
    {
        Console.WriteLine(JsonSerializer.Serialize(new ErrorResponse
        {
            Success = true, Output = outputPath, Message = message
        }, AppJsonContext.Default.ErrorResponse));
    }
}
