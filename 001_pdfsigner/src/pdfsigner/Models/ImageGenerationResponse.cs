namespace PdfSigner.Models;

/// <summary>
/// Odgovor za --generate-image: putanja, dimenzije i varijanta slike potpisa.
/// </summary>
public class ImageGenerationResponse
{
    public bool Success { get; set; }
    public string Path { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public string Variant { get; set; } = "";
}
