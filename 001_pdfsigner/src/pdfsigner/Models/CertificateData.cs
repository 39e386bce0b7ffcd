/*
 * Settable data holder for one certificate: its identity, its validity window, and the flags and
 * text that describe its validation outcome. String properties start empty rather than null.
 * ValidFrom and ValidTo default to DateTime.MinValue until assigned. SignedDate stays null unless
 * set.
 */
namespace PdfSigner.Models;

/// <summary>
/// Podaci o sertifikatu iz store-a ili iz potpisa u PDF-u, sa statusom validacije.
/// </summary>
public class CertificateData
{
    public string Thumbprint { get; set; } = "";
    public string Subject { get; set; } = "";
    public string CN { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string Issuer { get; set; } = "";
    public DateTime ValidFrom { get; set; }
    public DateTime ValidTo { get; set; }
    public string EffectiveDate { get; set; } = "";
    public bool IsQualified { get; set; }
    public bool IsRevoked { get; set; }
    public bool IsValid { get; set; }
    public bool IsSignatureValid { get; set; }
    public bool HasValidTimestamp { get; set; }
    public string Status { get; set; } = "";
    public string StatusReason { get; set; } = "";
    public DateTime? SignedDate { get; set; }
    public string Purpose { get; set; } = "";
    public string PurposeDescription { get; set; } = "";
    public int Score { get; set; }
    public bool Recommended { get; set; }
}
