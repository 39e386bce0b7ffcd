// Stand-in for Syncfusion.Pdf.Interactive: a form field read from the AcroForm /Fields.
namespace Syncfusion.Pdf.Interactive;

public class PdfField
{
    internal PdfField(string? name)
    {
        Name = name;
    }

    public string? Name { get; }
}
