// Stand-in for Syncfusion.Pdf.Parsing: an existing PDF read with PdfPig (PdfDocument.Structure.GetObject),
// its pages, its AcroForm fields and signatures; Save appends one incremental update (IncrementalUpdate.cs).
using Syncfusion.Drawing;
using Syncfusion.Pdf.Interactive;
using Syncfusion.Pdf.Security;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokens;

namespace Syncfusion.Pdf.Parsing;

public class PdfLoadedDocument : IDisposable
{
    private PdfLoadedForm? _form;
    private bool _formRead;

    public PdfLoadedDocument(Stream stream)
    {
        if (stream.CanSeek) stream.Position = 0;
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        Bytes = buffer.ToArray();
        PigDocument = UglyToad.PdfPig.PdfDocument.Open(Bytes);
        Pages = new PdfLoadedPageCollection(ReadPages());
    }

    internal byte[] Bytes { get; }

    internal UglyToad.PdfPig.PdfDocument PigDocument { get; }

    internal DictionaryToken Catalog => PigDocument.Structure.Catalog.CatalogDictionary;

    /// <summary>The visible signature or document timestamp that the next Save writes.</summary>
    internal PdfSignature? PendingSignature { get; set; }

    /// <summary>Long-term validation data that the next Save writes into /DSS.</summary>
    internal LtvData? PendingLtv { get; set; }

    /// <summary>
    /// No value is read from the file here, so until it is set this holds the enum's default,
    /// Pdf_A2B, which is the enum's only member. This differs from Syncfusion, where a loaded
    /// document that makes no PDF/A claim reports PdfConformanceLevel.None.
    /// </summary>
    public PdfConformanceLevel Conformance { get; set; }

    /// <summary>
    /// This starts empty and is not read from the file's /Info dictionary, so Author is null until
    /// something sets it. Syncfusion instead fills DocumentInformation from the loaded file's
    /// existing metadata.
    /// </summary>
    public PdfDocumentInformation DocumentInformation { get; } = new();

    public PdfLoadedPageCollection Pages { get; }

    public PdfLoadedForm? Form
    {
        get
        {
            if (!_formRead)
            {
                _form = ReadForm();
                _formRead = true;
            }
            return _form;
        }
    }

    public void Save(Stream stream)
    {
        var update = IncrementalUpdate.Write(this);
        stream.Write(Bytes, 0, Bytes.Length);
        stream.Write(update, 0, update.Length);
    }

    /// <summary>
    /// The completely argument is ignored, and each call only disposes the PdfPig document. The
    /// caller's stream is never closed, because the constructor copied it into Bytes. In
    /// Syncfusion, Close(true) also releases the stream the document was loaded from.
    /// </summary>
    public void Close(bool completely)
    {
        Dispose();
    }

    public void Dispose()
    {
        PigDocument.Dispose();
    }

    internal IToken? Resolve(IToken? token)
    {
        return token is IndirectReferenceToken reference ? PigDocument.Structure.GetObject(reference.Data)?.Data : token;
    }

    internal T? Get<T>(DictionaryToken dictionary, string key) where T : class, IToken
    {
        return dictionary.TryGet(NameToken.Create(key), out var token) ? Resolve(token) as T : null;
    }

    internal static string? Text(IToken? token) => token switch
    {
        HexToken h when h.Bytes.ToArray() is [0xFE, 0xFF, .. var rest] => System.Text.Encoding.BigEndianUnicode.GetString(rest),
        StringToken s => s.Data,
        HexToken h => h.Data,
        NameToken n => n.Data,
        _ => null
    };

    internal static byte[]? Binary(IToken? token) => token switch
    {
        HexToken h => h.Bytes.ToArray(),
        StringToken s => s.GetBytes(),
        _ => null
    };

    private List<PdfLoadedPage> ReadPages()
    {
        var pages = new List<PdfLoadedPage>();
        var root = (IndirectReferenceToken)Catalog.Data[NameToken.Pages.Data];
        Walk(root.Data, null, 0);
        return pages;

        void Walk(IndirectReference reference, ArrayToken? mediaBox, int depth)
        {
            if (depth > 64 || Resolve(new IndirectReferenceToken(reference)) is not DictionaryToken node) return;
            mediaBox = Get<ArrayToken>(node, "MediaBox") ?? mediaBox;
            if (Text(Get<NameToken>(node, "Type")) == "Pages" && Get<ArrayToken>(node, "Kids") is { } kids)
            {
                foreach (var kid in kids.Data.OfType<IndirectReferenceToken>())
                    Walk(kid.Data, mediaBox, depth + 1);
            }
            else
            {
                pages.Add(new PdfLoadedPage(this, reference, node, mediaBox));
            }
        }
    }

    private PdfLoadedForm? ReadForm()
    {
        if (Get<DictionaryToken>(Catalog, "AcroForm") is not { } acroForm) return null;
        var fields = new List<PdfField>();
        foreach (var item in Get<ArrayToken>(acroForm, "Fields")?.Data ?? [])
        {
            if (item is not IndirectReferenceToken reference || Resolve(reference) is not DictionaryToken field) continue;
            var name = Text(Get<IToken>(field, "T"));
            fields.Add(Text(Get<NameToken>(field, "FT")) == "Sig"
                ? new PdfLoadedSignatureField(this, reference.Data, field, name)
                : new PdfField(name));
        }
        return new PdfLoadedForm(fields);
    }
}

public class PdfDocumentInformation
{
    public string? Author { get; set; }
}

public class PdfLoadedPageCollection
{
    private readonly List<PdfLoadedPage> _pages;

    internal PdfLoadedPageCollection(List<PdfLoadedPage> pages)
    {
        _pages = pages;
    }

    public int Count => _pages.Count;

    public PdfLoadedPage this[int index] => _pages[index];

    internal IEnumerable<PdfLoadedPage> All => _pages;
}

public class PdfLoadedPage
{
    internal PdfLoadedPage(PdfLoadedDocument document, IndirectReference reference, DictionaryToken dictionary, ArrayToken? mediaBox)
    {
        Document = document;
        Reference = reference;
        Dictionary = dictionary;
        var box = mediaBox?.Data.OfType<NumericToken>().Select(n => (float)n.Double).ToArray();
        Size = box is { Length: 4 } ? new SizeF(box[2] - box[0], box[3] - box[1]) : new SizeF(595, 842);
    }

    internal PdfLoadedDocument Document { get; }

    internal IndirectReference Reference { get; }

    internal DictionaryToken Dictionary { get; }

    public SizeF Size { get; }
}

public class PdfLoadedForm
{
    internal PdfLoadedForm(List<PdfField> fields)
    {
        Fields = fields;
    }

    public List<PdfField> Fields { get; }
}

public class PdfLoadedSignatureField : PdfField
{
    private readonly PdfLoadedDocument _document;
    private PdfSignature? _signature;

    internal PdfLoadedSignatureField(PdfLoadedDocument document, IndirectReference reference, DictionaryToken field, string? name)
        : base(name)
    {
        _document = document;
        Value = document.Get<DictionaryToken>(field, "V");
        var widget = field.ContainsKey(NameToken.Rect)
            ? field
            : document.Get<ArrayToken>(field, "Kids")?.Data.Select(document.Resolve).OfType<DictionaryToken>().FirstOrDefault() ?? field;
        var widgetReference = ReferenceEquals(widget, field) ? reference : default(IndirectReference?);

        Page = widget.TryGet(NameToken.Create("P"), out var p) && p is IndirectReferenceToken pageRef
            ? document.Pages.All.FirstOrDefault(page => page.Reference.Equals(pageRef.Data))
            : null;
        Page ??= document.Pages.All.FirstOrDefault(page =>
            widgetReference is not null && page.Dictionary.TryGet(NameToken.Annots, out var annots)
            && document.Resolve(annots) is ArrayToken list
            && list.Data.OfType<IndirectReferenceToken>().Any(a => a.Data.Equals(widgetReference.Value)));

        var rect = document.Get<ArrayToken>(widget, "Rect")?.Data.OfType<NumericToken>().Select(n => (float)n.Double).ToArray();
        if (rect is { Length: 4 })
        {
            float pageHeight = Page?.Size.Height ?? 842;
            float left = Math.Min(rect[0], rect[2]), right = Math.Max(rect[0], rect[2]);
            float bottom = Math.Min(rect[1], rect[3]), top = Math.Max(rect[1], rect[3]);
            Bounds = new RectangleF(new PointF(left, pageHeight - top), new SizeF(right - left, top - bottom));
        }
    }

    /// <summary>The signature dictionary (/V), when the field is signed.</summary>
    internal DictionaryToken? Value { get; }

    internal PdfLoadedDocument Document => _document;

    public bool IsSigned => Value is not null && Value.ContainsKey(NameToken.Contents);

    public RectangleF Bounds { get; }

    public PdfLoadedPage? Page { get; }

    public PdfSignature Signature => _signature ??= new PdfSignature(this);

    public PdfSignatureValidationResult ValidateSignature(PdfSignatureValidationOptions options)
    {
        return Signature.Content?.Validate(options) ?? new PdfSignatureValidationResult();
    }
}
