/*
 * Holds a workbook's properties as nullable strings, with the dates kept as text, plus a Success
 * flag and sheet, row and column counts. SheetNames starts as an empty array, never null.
 */
namespace ZalnoLor.Models;

/// <summary>
/// Metadata Excel radne sveske sa brojem listova, redova i kolona.
/// </summary>
public class WorkbookMetadata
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
    public int SheetCount { get; set; }
    public string[] SheetNames { get; set; } = [];
    public int RowCount { get; set; }
    public int ColumnCount { get; set; }
}
