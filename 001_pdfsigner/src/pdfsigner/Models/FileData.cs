namespace PdfSigner.Models;

/// <summary>
/// Jedan fajl iz --sign-files manifesta.
/// </summary>
public class FileData
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string TypeID { get; set; } = "";
}
