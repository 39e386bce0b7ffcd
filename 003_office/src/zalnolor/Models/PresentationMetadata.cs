/*
 * Holds a presentation's properties as nullable strings, with the dates kept as text and Company
 * included, plus a Success flag and a slide count that stays zero until set.
 */
namespace ZalnoLor.Models;

/// <summary>
/// Metadata PowerPoint prezentacije sa brojem slajdova.
/// </summary>
public class PresentationMetadata
{
    public bool Success { get; set; }
    public string? Title { get; set; }
    public string? Author { get; set; }
    public string? Subject { get; set; }
    public string? Keywords { get; set; }
    public string? Comments { get; set; }
    public string? CreatedDate { get; set; }
    public string? ModifiedDate { get; set; }
    public string? Application { get; set; }
    public string? Company { get; set; }
    public int SlideCount { get; set; }
}
