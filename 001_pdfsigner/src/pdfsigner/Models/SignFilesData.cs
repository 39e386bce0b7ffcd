namespace PdfSigner.Models;

/// <summary>
/// JSON manifest za --sign-files: sertifikat, podaci firme i lista fajlova.
/// </summary>
public class SignFilesData
{
    public string Thumbprint { get; set; } = "";
    public string Company { get; set; } = "";
    public string Address { get; set; } = "";
    public List<FileData> Files { get; set; } = new();
}
