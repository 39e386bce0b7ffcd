/*
 * Settable record for one signature in a PDF: field and signer text, signing date, page and
 * rectangle, validation flags and status text, and optional signer certificate data. SignerName,
 * Status and StatusReason start empty, while the optional text fields, the date and Certificate
 * stay null until filled.
 */
namespace PdfSigner.Models;

/// <summary>
/// Jedan potpis iz PDF-a sa pozicijom, statusom i sertifikatom potpisnika.
/// </summary>
public class SignatureInfo
{
    public string? SignatureFieldName { get; set; }
    public string SignerName { get; set; } = "";
    public string? Reason { get; set; }
    public string? Location { get; set; }
    public string? ContactInfo { get; set; }
    public DateTime? SignedDate { get; set; }
    public int PageNumber { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public bool IsSignatureValid { get; set; }
    public bool IsDocumentModified { get; set; }
    public string Status { get; set; } = "";
    public string StatusReason { get; set; } = "";
    public CertificateData? Certificate { get; set; }
}
