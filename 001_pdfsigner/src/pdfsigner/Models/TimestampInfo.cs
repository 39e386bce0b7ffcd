namespace PdfSigner.Models;

/// <summary>
/// Jedan vremenski žig (dokument timestamp) iz PDF-a.
/// </summary>
public class TimestampInfo
{
    public string? FieldName { get; set; }
    public DateTime? TimestampDate { get; set; }
    public bool IsValid { get; set; }
    public int PageNumber { get; set; }
    public string? TSAName { get; set; }
    public string? TSAIssuer { get; set; }
    public DateTime? TSAValidTo { get; set; }
    public bool TSAExpiresSoon { get; set; }
}
