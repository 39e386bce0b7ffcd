// Part of the Syncfusion.Pdf stand-in: writes a loaded document's changes (a signature or document
// timestamp with its field and appearance, /DSS, /Author) as one incremental update after the original
// bytes, tokens written with PdfPig's TokenWriter, an xref section with /Prev, and the signature over /ByteRange.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Syncfusion.Pdf.Parsing;
using Syncfusion.Pdf.Security;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Tokens;
using UglyToad.PdfPig.Writer;

namespace Syncfusion.Pdf;

internal sealed class IncrementalUpdate
{
    private const string ByteRangePlaceholder = "[0 0000000000 0000000000 0000000000]";

    private readonly PdfLoadedDocument _document;
    private readonly MemoryStream _output = new();
    private readonly Dictionary<IndirectReference, long> _offsets = new();
    private long _nextNumber;

    private IncrementalUpdate(PdfLoadedDocument document)
    {
        _document = document;
        var structure = document.PigDocument.Structure;
        _nextNumber = Math.Max(structure.Trailer.Size, structure.CrossReferenceTable.ObjectOffsets.Keys.Select(r => r.ObjectNumber + 1).DefaultIfEmpty(1).Max());
        _output.Write(document.Bytes);
        _output.WriteByte((byte)'\n');
    }

    /// <summary>The update's bytes, to be appended after the document's original bytes.</summary>
    public static byte[] Write(PdfLoadedDocument document)
    {
        // The changes are always appended as an incremental update. Syncfusion can also rewrite
        // the whole file when the document's FileStructure.IncrementalUpdate is false.
        var update = new IncrementalUpdate(document);
        return update.Build()[document.Bytes.Length..];
    }

    private byte[] Build()
    {
        var trailer = _document.PigDocument.Structure.Trailer;
        var catalog = _document.Catalog;
        bool catalogChanged = false;
        long contentsStart = -1, contentsEnd = -1, byteRangeAt = -1;
        var signature = _document.PendingSignature;

        if (signature is not null)
        {
            var page = signature.Page!;
            var valueRef = Reserve();
            var fieldRef = Reserve();
            var field = new Dictionary<NameToken, IToken>
            {
                [NameToken.Type] = NameToken.Create("Annot"),
                [NameToken.Subtype] = NameToken.Create("Widget"),
                [NameToken.Create("FT")] = NameToken.Create("Sig"),
                [NameToken.Create("T")] = Text(signature.Name),
                [NameToken.Create("V")] = new IndirectReferenceToken(valueRef),
                [NameToken.Create("F")] = new NumericToken(132),
                [NameToken.Create("P")] = new IndirectReferenceToken(page.Reference),
                [NameToken.Rect] = Rectangle(signature, page)
            };
            if (!signature.IsDocumentTimestamp)
                field[NameToken.Create("AP")] = new DictionaryToken(new Dictionary<NameToken, IToken>
                {
                    [NameToken.Create("N")] = new IndirectReferenceToken(WriteAppearance(signature))
                });
            WriteObject(fieldRef, new DictionaryToken(field));

            var annots = (_document.Get<ArrayToken>(page.Dictionary, "Annots")?.Data ?? []).Append(new IndirectReferenceToken(fieldRef));
            WriteObject(page.Reference, page.Dictionary.With(NameToken.Annots, new ArrayToken(annots.ToList())));

            var acroForm = _document.Get<DictionaryToken>(catalog, "AcroForm") ?? new DictionaryToken(new Dictionary<NameToken, IToken>());
            var fields = (_document.Get<ArrayToken>(acroForm, "Fields")?.Data ?? []).Append(new IndirectReferenceToken(fieldRef));
            catalog = catalog.With(NameToken.AcroForm, acroForm
                .With(NameToken.Fields, new ArrayToken(fields.ToList()))
                .With(NameToken.Create("SigFlags"), new NumericToken(3)));
            catalogChanged = true;

            // The signature dictionary is written by hand: /ByteRange and /Contents are placeholders
            // that are filled once every byte of the update is known.
            _offsets[valueRef] = _output.Position;
            Ascii($"{valueRef.ObjectNumber} 0 obj\n<</Type/{(signature.IsDocumentTimestamp ? "DocTimeStamp" : "Sig")}/Filter/Adobe.PPKLite");
            Ascii(signature.IsDocumentTimestamp ? "/SubFilter/ETSI.RFC3161" : "/SubFilter/ETSI.CAdES.detached");
            if (!signature.IsDocumentTimestamp)
            {
                Ascii("/M");
                WriteToken(Text(SignatureContent.FormatDate(DateTimeOffset.Now)));
                foreach (var (key, value) in new[] { ("Reason", signature.Reason), ("Location", signature.LocationInfo), ("ContactInfo", signature.ContactInfo) })
                {
                    if (string.IsNullOrEmpty(value)) continue;
                    Ascii($"/{key}");
                    WriteToken(Text(value));
                }
            }
            Ascii("/ByteRange");
            byteRangeAt = _output.Position;
            Ascii(ByteRangePlaceholder + "/Contents");
            contentsStart = _output.Position;
            Ascii("<" + new string('0', (int)signature.EstimatedSignatureSize * 2) + ">");
            contentsEnd = _output.Position;
            Ascii(">>\nendobj\n");
        }

        if (_document.PendingLtv is { } ltv)
        {
            var dss = _document.Get<DictionaryToken>(catalog, "DSS") ?? new DictionaryToken(new Dictionary<NameToken, IToken>());
            foreach (var (key, items) in new[] { ("Certs", ltv.Certificates), ("CRLs", ltv.Crls), ("OCSPs", ltv.Ocsps) })
            {
                var refs = (_document.Get<ArrayToken>(dss, key)?.Data ?? []).ToList();
                foreach (var item in items)
                {
                    var reference = Reserve();
                    WriteObject(reference, new StreamToken(new DictionaryToken(new Dictionary<NameToken, IToken>
                    {
                        [NameToken.Length] = new NumericToken(item.Length)
                    }), item));
                    refs.Add(new IndirectReferenceToken(reference));
                }
                dss = dss.With(key, new ArrayToken(refs));
            }
            catalog = catalog.With("DSS", dss);
            catalogChanged = true;
        }

        var infoRef = (trailer.Info as IndirectReferenceToken)?.Data;
        if (_document.DocumentInformation.Author is { } author)
        {
            var info = infoRef is { } existing && _document.Resolve(new IndirectReferenceToken(existing)) is DictionaryToken d
                ? d
                : new DictionaryToken(new Dictionary<NameToken, IToken>());
            infoRef ??= Reserve();
            WriteObject(infoRef.Value, info.With(NameToken.Author, Text(author)));
        }

        if (catalogChanged)
            WriteObject(trailer.Root, catalog);

        WriteCrossReferenceSection(trailer.Root, infoRef);

        var bytes = _output.ToArray();
        if (signature is not null)
            Sign(bytes, signature, byteRangeAt, contentsStart, contentsEnd);
        return bytes;
    }

    private static void Sign(byte[] bytes, PdfSignature signature, long byteRangeAt, long contentsStart, long contentsEnd)
    {
        var range = $"[0 {contentsStart} {contentsEnd} {bytes.Length - contentsEnd}]".PadRight(ByteRangePlaceholder.Length);
        Encoding.ASCII.GetBytes(range).CopyTo(bytes, byteRangeAt);
        byte[] data = [.. bytes.AsSpan(0, (int)contentsStart), .. bytes.AsSpan((int)contentsEnd)];

        byte[] contents;
        if (signature.IsDocumentTimestamp)
        {
            contents = signature.TimeStampServer!.GetToken(SHA256.HashData(data));
        }
        else
        {
            contents = SignatureContent.BuildCades(data, signature.ExternalSigner!, signature.PublicCertificates, signature.TimeStampServer);
        }

        var hex = Convert.ToHexString(contents);
        if (hex.Length > (contentsEnd - contentsStart - 2))
            throw new InvalidOperationException($"The signature ({contents.Length} bytes) does not fit EstimatedSignatureSize.");
        Encoding.ASCII.GetBytes(hex).CopyTo(bytes, contentsStart + 1);
    }

    private IndirectReference WriteAppearance(PdfSignature signature)
    {
        float w = signature.Bounds.Width, h = signature.Bounds.Height;
        var images = new Dictionary<NameToken, IToken>();
        var content = new StringBuilder();
        foreach (var (image, x, y, width, height) in signature.Appearance.Normal.Graphics.Images)
        {
            var reference = Reserve();
            WriteObject(reference, new StreamToken(new DictionaryToken(new Dictionary<NameToken, IToken>
            {
                [NameToken.Type] = NameToken.Xobject,
                [NameToken.Subtype] = NameToken.Image,
                [NameToken.Width] = new NumericToken(image.Width),
                [NameToken.Height] = new NumericToken(image.Height),
                [NameToken.ColorSpace] = NameToken.Devicergb,
                [NameToken.BitsPerComponent] = new NumericToken(8),
                [NameToken.Filter] = NameToken.FlateDecode,
                [NameToken.Length] = new NumericToken(image.FlateData.Length)
            }), image.FlateData));
            var name = $"Im{images.Count}";
            images[NameToken.Create(name)] = new IndirectReferenceToken(reference);
            content.Append(CultureInfo.InvariantCulture, $"q {width:0.###} 0 0 {height:0.###} {x:0.###} {h - y - height:0.###} cm /{name} Do Q\n");
        }

        var stream = Encoding.ASCII.GetBytes(content.ToString());
        var appearance = Reserve();
        WriteObject(appearance, new StreamToken(new DictionaryToken(new Dictionary<NameToken, IToken>
        {
            [NameToken.Type] = NameToken.Xobject,
            [NameToken.Subtype] = NameToken.Form,
            [NameToken.Bbox] = new ArrayToken([new NumericToken(0), new NumericToken(0), new NumericToken((double)w), new NumericToken((double)h)]),
            [NameToken.Resources] = new DictionaryToken(new Dictionary<NameToken, IToken>
            {
                [NameToken.Xobject] = new DictionaryToken(images)
            }),
            [NameToken.Length] = new NumericToken(stream.Length)
        }), stream));
        return appearance;
    }

    private static ArrayToken Rectangle(PdfSignature signature, PdfLoadedPage page)
    {
        if (signature.IsDocumentTimestamp)
            return new ArrayToken([new NumericToken(0), new NumericToken(0), new NumericToken(0), new NumericToken(0)]);
        var b = signature.Bounds;
        float top = page.Size.Height - b.Y;
        return new ArrayToken([
            new NumericToken((double)b.X), new NumericToken((double)(top - b.Height)),
            new NumericToken((double)(b.X + b.Width)), new NumericToken((double)top)]);
    }

    /// <summary>A text string: UTF-16BE with its byte order mark, so any letter survives.</summary>
    private static HexToken Text(string value)
    {
        var bytes = Encoding.BigEndianUnicode.GetPreamble().Concat(Encoding.BigEndianUnicode.GetBytes(value)).ToArray();
        return new HexToken(Convert.ToHexString(bytes).AsSpan());
    }

    /// <summary>
    /// The update's xref section (one subsection a run of numbers) and a trailer with the whole /Size,
    /// the document's /ID and /Prev, the offset that the original's last startxref names.
    /// </summary>
    private void WriteCrossReferenceSection(IndirectReference root, IndirectReference? info)
    {
        long xref = _output.Position;
        var entries = new StringBuilder("xref\n0 1\n0000000000 65535 f\r\n");
        var sorted = _offsets.OrderBy(o => o.Key.ObjectNumber).ToList();
        for (int start = 0, end; start < sorted.Count; start = end)
        {
            for (end = start + 1; end < sorted.Count && sorted[end].Key.ObjectNumber == sorted[end - 1].Key.ObjectNumber + 1; end++) { }
            entries.Append(CultureInfo.InvariantCulture, $"{sorted[start].Key.ObjectNumber} {end - start}\n");
            for (int i = start; i < end; i++)
                entries.Append(CultureInfo.InvariantCulture, $"{sorted[i].Value:D10} {sorted[i].Key.Generation:D5} n\r\n");
        }
        Ascii(entries.ToString());

        var trailer = new Dictionary<NameToken, IToken>
        {
            [NameToken.Size] = new NumericToken(_nextNumber),
            [NameToken.Root] = new IndirectReferenceToken(root),
            [NameToken.Prev] = new NumericToken(PreviousCrossReference())
        };
        if (info is not null) trailer[NameToken.Info] = new IndirectReferenceToken(info.Value);
        if (_document.PigDocument.Structure.Trailer.Identifier is { Count: > 0 } id) trailer[NameToken.Id] = new ArrayToken(id.ToList());
        Ascii("trailer\n");
        WriteToken(new DictionaryToken(trailer));
        Ascii($"\nstartxref\n{xref}\n%%EOF\n");
    }

    private long PreviousCrossReference()
    {
        var bytes = _document.Bytes;
        var tail = Encoding.ASCII.GetString(bytes, Math.Max(0, bytes.Length - 1024), Math.Min(1024, bytes.Length));
        var at = tail.LastIndexOf("startxref", StringComparison.Ordinal);
        return long.Parse(tail[(at + 9)..].Trim().Split('\n', '\r')[0].Trim(), CultureInfo.InvariantCulture);
    }

    private IndirectReference Reserve() => new(_nextNumber++, 0);

    private void WriteObject(IndirectReference reference, IToken token)
    {
        _offsets[reference] = _output.Position;
        Ascii($"{reference.ObjectNumber} {reference.Generation} obj\n");
        WriteToken(token);
        Ascii("\nendobj\n");
    }

    private void WriteToken(IToken token) => TokenWriter.Instance.WriteToken(token, _output);

    private void Ascii(string text) => _output.Write(Encoding.ASCII.GetBytes(text));
}
