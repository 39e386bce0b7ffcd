/*
 * Holds a Word document's properties as nullable strings, with the dates kept as text too, plus a
 * Success flag and word, character and page counts that stay zero until set.
 */
namespace ZalnoLor.Models;

/// <summary>
/// Metadata Word dokumenta sa statistikom teksta.
/// </summary>
public class DocumentMetadata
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
    public int WordCount { get; set; }
    public int CharacterCount { get; set; }
    public int PageCount { get; set; }
}
