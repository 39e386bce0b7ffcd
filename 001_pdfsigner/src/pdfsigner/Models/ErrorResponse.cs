namespace PdfSigner.Models;

/// <summary>
/// Jedna JSON linija odgovora: uspeh sa izlazom i porukom, ili greška sa kodom i fazom.
/// </summary>
public class ErrorResponse
{
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public string? Message { get; set; }
    public string? Stage { get; set; }
    public string? Output { get; set; }
    public int? FilesCount { get; set; }
    public int? SignedFilesCount { get; set; }
}
