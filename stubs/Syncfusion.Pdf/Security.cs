// Stand-in for Syncfusion.Pdf.Security: PAdES signatures and document timestamps. The CMS is built with
// System.Formats.Asn1 around the external signer's value, timestamps come from an RFC 3161 server through
// System.Security.Cryptography.Pkcs, and validation reads them back with SignedCms / Rfc3161TimestampToken.
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;
using UglyToad.PdfPig.Tokens;

namespace Syncfusion.Pdf.Security;

/// <summary>
/// Only CADES exists here, whereas Syncfusion's CryptographicStandard also has CMS.
/// </summary>
public enum CryptographicStandard { CADES }

/// <summary>
/// Only SHA256 exists here, whereas Syncfusion's DigestAlgorithm also offers SHA1, SHA384, SHA512
/// and RIPEMD160.
/// </summary>
public enum DigestAlgorithm { SHA256 }

public enum RevocationType { OcspAndCrl }

public enum RevocationValidationType { Both, BestEffort }

public interface IPdfExternalSigner
{
    string HashAlgorithm { get; }

    byte[] Sign(byte[] message, out byte[] timeStampResponse);
}

public class PdfSignatureSettings
{
    public CryptographicStandard CryptographicStandard { get; set; }

    public DigestAlgorithm DigestAlgorithm { get; set; }
}

public class PdfSignature
{
    private readonly PdfLoadedSignatureField? _field;
    private SignatureContent? _content;

    /// <summary>A new signature, drawn on <paramref name="page"/> at Bounds, written by the document's next Save.</summary>
    public PdfSignature(PdfLoadedDocument document, PdfLoadedPage page, PdfCertificate? certificate, string signatureName)
    {
        // The certificate argument is ignored here, so the signature value comes from the external
        // signer given to AddExternalSigner; Syncfusion signs with the PdfCertificate passed in.
        Document = document;
        Page = page;
        Name = FreeName(document, signatureName);
        document.PendingSignature = this;
    }

    /// <summary>A new invisible document timestamp (/ETSI.RFC3161) on <paramref name="page"/>.</summary>
    public PdfSignature(PdfLoadedPage page, string signatureName)
        : this(page.Document, page, null, signatureName)
    {
        IsDocumentTimestamp = true;
    }

    internal PdfSignature(PdfLoadedSignatureField field)
    {
        _field = field;
        Document = field.Document;
        Name = field.Name ?? "";
        var value = field.Value;
        if (value is null) return;
        Reason = PdfLoadedDocument.Text(Document.Get<IToken>(value, "Reason"));
        LocationInfo = PdfLoadedDocument.Text(Document.Get<IToken>(value, "Location"));
        ContactInfo = PdfLoadedDocument.Text(Document.Get<IToken>(value, "ContactInfo"));
    }

    internal PdfLoadedDocument Document { get; }

    internal PdfLoadedPage? Page { get; }

    internal string Name { get; }

    internal bool IsDocumentTimestamp { get; }

    internal IPdfExternalSigner? ExternalSigner { get; private set; }

    internal List<X509Certificate2> PublicCertificates { get; private set; } = new();

    public PdfSignatureSettings Settings { get; } = new();

    public uint EstimatedSignatureSize { get; set; } = 8192;

    public RectangleF Bounds { get; set; }

    public PdfAppearance Appearance { get; } = new();

    public string? ContactInfo { get; set; }

    public string? LocationInfo { get; set; }

    public string? Reason { get; set; }

    public TimeStampServer? TimeStampServer { get; set; }

    /// <summary>
    /// Here only CreateLongTermValidity can set EnableLtv, whereas Syncfusion lets callers set it
    /// directly.
    /// </summary>
    public bool EnableLtv { get; private set; }

    public DateTime SignedDate => Content?.SignedDate ?? default;

    public PdfCertificate? Certificate => Content?.Signer is { } signer ? new PdfCertificate(signer) : null;

    internal SignatureContent? Content => _content ??= _field is null ? null : SignatureContent.Read(_field);

    public void AddExternalSigner(IPdfExternalSigner signer, List<X509Certificate2> publicCertificates)
    {
        ExternalSigner = signer;
        PublicCertificates = publicCertificates;
    }

    /// <summary>
    /// Collects the certificates and the CRLs / OCSP responses their distribution points and
    /// responders give, for the document's next Save to write into /DSS.
    /// </summary>
    public bool CreateLongTermValidity(List<X509Certificate2> certificates, RevocationType type, bool includePublicCertificates)
    {
        var ltv = Document.PendingLtv ??= new LtvData();
        if (includePublicCertificates) ltv.Certificates.AddRange(certificates.Select(c => c.RawData));
        bool complete = true;
        foreach (var certificate in certificates)
        {
            if (certificate.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData)) continue;
            var issuer = certificates.FirstOrDefault(c => c.SubjectName.RawData.AsSpan().SequenceEqual(certificate.IssuerName.RawData));
            bool covered = false;
            foreach (var url in Revocation.CrlUrls(certificate))
            {
                if (Revocation.Fetch(url, null) is { } crl) { ltv.Crls.Add(crl); covered = true; }
            }
            if (issuer is not null)
            {
                foreach (var url in Revocation.OcspUrls(certificate))
                {
                    if (Revocation.Ocsp(url, certificate, issuer) is { } ocsp) { ltv.Ocsps.Add(ocsp); covered = true; }
                }
            }
            complete &= covered;
        }
        EnableLtv = complete;
        return complete;
    }

    private static string FreeName(PdfLoadedDocument document, string name)
    {
        var taken = document.Form?.Fields.Select(f => f.Name).ToHashSet() ?? new HashSet<string?>();
        var free = name;
        for (int i = 1; taken.Contains(free); i++) free = $"{name}_{i}";
        return free;
    }
}

public class TimeStampServer
{
    public TimeStampServer(Uri server, string? userName, string? password, int timeOut)
    {
        Server = server;
        UserName = userName;
        Password = password;
        TimeOut = timeOut;
    }

    public Uri Server { get; }

    public string? UserName { get; }

    public string? Password { get; }

    public int TimeOut { get; }

    /// <summary>Asks the server for a token over a SHA-256 hash; returns the token's DER (a CMS ContentInfo).</summary>
    internal byte[] GetToken(byte[] sha256Hash)
    {
        var nonce = RandomNumberGenerator.GetBytes(8);
        nonce[0] &= 0x7F;
        var request = Rfc3161TimestampRequest.CreateFromHash(sha256Hash, HashAlgorithmName.SHA256,
            nonce: nonce, requestSignerCertificates: true);

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(TimeOut) };
        using var content = new ByteArrayContent(request.Encode());
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/timestamp-query");
        using var message = new HttpRequestMessage(HttpMethod.Post, Server) { Content = content };
        if (!string.IsNullOrEmpty(UserName))
        {
            message.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{UserName}:{Password}")));
        }
        using var response = http.Send(message);
        response.EnsureSuccessStatusCode();
        var reply = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
        try
        {
            return request.ProcessResponse(reply, out _).AsSignedCms().Encode();
        }
        catch (CryptographicException exception)
        {
            throw new IOException("The timestamp server refused the request or its reply could not be read: " + exception.Message, exception);
        }
    }
}

public class PdfCertificate
{
    /// <summary>
    /// Only this internal constructor exists here, whereas Syncfusion's PdfCertificate can also be
    /// created publicly from a PFX file and password.
    /// </summary>
    internal PdfCertificate(X509Certificate2 certificate)
    {
        SerialNumber = certificate.SerialNumberBytes.ToArray();
        SubjectName = certificate.Subject;
        IssuerName = certificate.Issuer;
        ValidFrom = certificate.NotBefore;
        ValidTo = certificate.NotAfter;
    }

    public byte[] SerialNumber { get; }

    public string SubjectName { get; }

    public string IssuerName { get; }

    public DateTime ValidFrom { get; }

    public DateTime ValidTo { get; }
}

public class PdfSignatureValidationOptions
{
    public bool ValidateRevocationStatus { get; set; }

    public RevocationValidationType RevocationValidationType { get; set; }
}

public class PdfSignerCertificate
{
    internal PdfSignerCertificate(X509Certificate2 certificate)
    {
        Certificate = certificate;
    }

    public X509Certificate2 Certificate { get; }
}

public class PdfSignatureValidationResult
{
    public bool IsSignatureValid { get; internal set; }

    public bool IsDocumentModified { get; internal set; }

    public PdfSignerCertificate[] SignerCertificates { get; internal set; } = [];

    public X509Certificate2Collection Certificates { get; internal set; } = new();
}
