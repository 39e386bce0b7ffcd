// Stand-in for Syncfusion.Pdf.PdfDocument: a new PDF built with PdfPig's PdfDocumentBuilder
// (PDF/A-2b when asked), or the finished bytes of a document that a renderer stand-in wrote.
using Syncfusion.Pdf.Parsing;
using UglyToad.PdfPig.Writer;

namespace Syncfusion.Pdf;

public enum PdfConformanceLevel
{
    Pdf_A2B
}

public class PdfDocument : IDisposable
{
    private readonly PdfDocumentBuilder? _builder;
    private byte[]? _content;

    public PdfDocument(PdfConformanceLevel conformance)
    {
        _builder = new PdfDocumentBuilder();
        if (conformance == PdfConformanceLevel.Pdf_A2B)
            _builder.ArchiveStandard = PdfAStandard.A2B;
    }

    /// <summary>A document whose bytes are already written (renderer stand-ins).</summary>
    internal PdfDocument(byte[] content)
    {
        _content = content;
    }

    public void ImportPage(PdfLoadedDocument document, int index)
    {
        _builder!.AddPage(document.PigDocument, index + 1);
    }

    public void Save(Stream stream)
    {
        _content ??= _builder!.Build();
        stream.Write(_content, 0, _content.Length);
    }

    public void Close(bool completely)
    {
        Dispose();
    }

    public void Dispose()
    {
        _builder?.Dispose();
    }
}
