namespace PdfSigner.Models;

/// <summary>
/// Rezultat za jedan potpisani fajl iz --sign-files.
/// </summary>
public class MultiSignFileResponse
{
    public string OriginalName { get; set; } = "";
    public string Path { get; set; } = "";
    public string TypeID { get; set; } = "";
}
