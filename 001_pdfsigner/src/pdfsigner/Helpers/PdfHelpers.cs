using System.Globalization;
using System.Text.Json;
using PdfSigner.Models;
using PdfSigner.Serialization;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Parsing;

namespace PdfSigner.Helpers;

/// <summary>
/// Pomoćne metode: JSON greške, datum na slici potpisa i pozicioniranje potpisa na stranici.
/// </summary>
public static class PdfHelpers
{
    // Razmak od ivice stranice, u tačkama.
    private const float Margin = 20f;

    public static void WriteError(string errorCode, string message, string? stage)
    {
        Console.WriteLine(JsonSerializer.Serialize(new ErrorResponse
        {
            Success = false, ErrorCode = errorCode, Message = message, Stage = stage
        }, AppJsonContext.Default.ErrorResponse));
    }

    /// <summary>Vreme potpisivanja koje se ispisuje na slici potpisa.</summary>
    public static string GetFormattedDateTime()
    {
        return DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gornji levi ugao okvira w×h u imenovanom uglu ili na ivici poslednje stranice
    /// (TL, TR, BL, BR, TC, BC, C; podrazumevano BR), u tačkama sa koordinatnim početkom gore levo.
    /// </summary>
    public static PointF GeneratePosition(PdfLoadedDocument document, string position, float w, float h)
    {
        var size = document.Pages[document.Pages.Count - 1].Size;
        float left = Margin, centerX = (size.Width - w) / 2, right = size.Width - w - Margin;
        float top = Margin, centerY = (size.Height - h) / 2, bottom = size.Height - h - Margin;

        return (position ?? "").Trim().ToUpperInvariant() switch
        {
            "TL" => new PointF(left, top),
            "TR" => new PointF(right, top),
            "BL" => new PointF(left, bottom),
            "TC" => new PointF(centerX, top),
            "BC" => new PointF(centerX, bottom),
            "C" => new PointF(centerX, centerY),
            _ => new PointF(right, bottom)
        };
    }
}
