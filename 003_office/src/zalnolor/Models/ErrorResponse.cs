namespace ZalnoLor.Models;

/// <summary>
/// Jedna JSON linija odgovora: uspeh sa izlaznom putanjom ili greška sa kodom.
/// </summary>
public class ErrorResponse
{
    public bool Success { get; set; }
    public string? ErrorCode { get; set; }
    public string? Message { get; set; }
    public string? Output { get; set; }
}
