namespace PdfSigner.Models;

/// <summary>
/// Detaljna analiza PDF-a: potpisi, vremenski žigovi i ukupni status.
/// </summary>
public class PdfDetailsResponse
{
    public string OverallStatus { get; set; } = "";
    public bool DocumentIntegrity { get; set; }
    public List<SignatureInfo> Signatures { get; set; } = new();
    public List<TimestampInfo> Timestamps { get; set; } = new();
}
