namespace PdfSigner.Models;

/// <summary>
/// Rezultat obnove vremenskog žiga za jedan PDF.
/// </summary>
public class ReTimestampResult
{
    public string Path { get; set; } = "";
    public bool Success { get; set; }
    public string? Message { get; set; }
    public DateTime? TimestampDate { get; set; }
}
