/*
 * String codes carried by ConversionException and passed to WriteError for its JSON output; each
 * value is spelled exactly as its constant name, so consumers can match the text directly.
 */
namespace ZalnoLor.Exceptions;

/// <summary>
/// Error kodovi konverzije.
/// </summary>
public static class ErrorCodes
{
    /// <summary>
    /// General codes not tied to one document type.
    /// </summary>
    public const string FILE_NOT_FOUND          = "FILE_NOT_FOUND";
    public const string UNSUPPORTED_FORMAT      = "UNSUPPORTED_FORMAT";
    public const string METADATA_FAILED         = "METADATA_FAILED";

    /// <summary>
    /// Word-processing conversions, kept apart from the spreadsheet and presentation groups below.
    /// </summary>
    public const string INVALID_DOCX            = "INVALID_DOCX";
    public const string INVALID_SFDT            = "INVALID_SFDT";
    public const string DOCX_TO_SFDT_FAILED    = "DOCX_TO_SFDT_FAILED";
    public const string SFDT_TO_DOCX_FAILED    = "SFDT_TO_DOCX_FAILED";
    public const string DOCX_TO_PDF_FAILED     = "DOCX_TO_PDF_FAILED";

    /// <summary>
    /// Spreadsheet conversions.
    /// </summary>
    public const string INVALID_XLSX            = "INVALID_XLSX";
    public const string INVALID_SFJSON           = "INVALID_SFJSON";
    public const string XLSX_TO_SFJSON_FAILED  = "XLSX_TO_SFJSON_FAILED";
    public const string SFJSON_TO_XLSX_FAILED   = "SFJSON_TO_XLSX_FAILED";
    public const string XLSX_TO_PDF_FAILED      = "XLSX_TO_PDF_FAILED";

    /// <summary>
    /// Presentation conversions; a wrong extension is reported with UNSUPPORTED_FORMAT from the
    /// general group instead, as ValidatePptxExtension does.
    /// </summary>
    public const string INVALID_PPTX            = "INVALID_PPTX";
    public const string PPTX_TO_PDF_FAILED      = "PPTX_TO_PDF_FAILED";
    public const string PPTX_TO_IMAGES_FAILED   = "PPTX_TO_IMAGES_FAILED";

    /// <summary>
    /// Input validation and output writing failures.
    /// </summary>
    public const string VALIDATION_INVALID_JSON = "VALIDATION_INVALID_JSON";
    public const string VALIDATION_INVALID_ARGS = "VALIDATION_INVALID_ARGS";
    public const string OUTPUT_WRITE_FAILED     = "OUTPUT_WRITE_FAILED";
}
