// Part of the Syncfusion.Pdf stand-in: fetches CRLs from a certificate's distribution points and OCSP
// responses from the responders its AIA names, for the /DSS of long-term validation.
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Syncfusion.Pdf.Security;

internal sealed class LtvData
{
    public List<byte[]> Certificates { get; } = new();
    public List<byte[]> Crls { get; } = new();
    public List<byte[]> Ocsps { get; } = new();
}

internal static class Revocation
{
    private static readonly Asn1Tag Uri = new(TagClass.ContextSpecific, 6);

    public static IEnumerable<string> CrlUrls(X509Certificate2 certificate) => Urls(certificate, "2.5.29.31", (point, urls) =>
    {
        if (!point.HasData || point.PeekTag() != new Asn1Tag(TagClass.ContextSpecific, 0, true)) return;
        var name = point.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
        if (!name.HasData || name.PeekTag() != new Asn1Tag(TagClass.ContextSpecific, 0, true)) return;
        var names = name.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
        while (names.HasData)
        {
            if (names.PeekTag() == Uri) urls.Add(names.ReadCharacterString(UniversalTagNumber.IA5String, Uri));
            else names.ReadEncodedValue();
        }
    });

    public static IEnumerable<string> OcspUrls(X509Certificate2 certificate) => Urls(certificate, "1.3.6.1.5.5.7.1.1", (description, urls) =>
    {
        var method = description.ReadObjectIdentifier();
        if (method == "1.3.6.1.5.5.7.48.1" && description.PeekTag() == Uri)
            urls.Add(description.ReadCharacterString(UniversalTagNumber.IA5String, Uri));
    });

    /// <summary>The http URLs that <paramref name="read"/> finds in each entry of the extension's outer sequence.</summary>
    private static IEnumerable<string> Urls(X509Certificate2 certificate, string oid, Action<AsnReader, List<string>> read)
    {
        var urls = new List<string>();
        if (certificate.Extensions[oid] is not { } extension) return urls;
        try
        {
            var entries = new AsnReader(extension.RawData, AsnEncodingRules.DER).ReadSequence();
            while (entries.HasData) read(entries.ReadSequence(), urls);
        }
        catch (AsnContentException)
        {
        }
        return urls.Where(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>GET (or POST with a body) to a URL; null when it can't be reached or refuses.</summary>
    public static byte[]? Fetch(string url, byte[]? ocspRequest)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var content = ocspRequest is null ? null : new ByteArrayContent(ocspRequest);
            if (content is not null)
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/ocsp-request");
            using var message = new HttpRequestMessage(content is null ? HttpMethod.Get : HttpMethod.Post, url) { Content = content };
            using var response = http.Send(message);
            return response.IsSuccessStatusCode ? response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult() : null;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>The BasicOCSPResponse a responder gives for the certificate, when it answers "successful".</summary>
    public static byte[]? Ocsp(string url, X509Certificate2 certificate, X509Certificate2 issuer)
    {
        var request = new AsnWriter(AsnEncodingRules.DER);
        using (request.PushSequence())
        using (request.PushSequence())
        using (request.PushSequence())
        using (request.PushSequence())
        using (request.PushSequence())
        {
            using (request.PushSequence())
            {
                request.WriteObjectIdentifier("1.3.14.3.2.26");
                request.WriteNull();
            }
            request.WriteOctetString(SHA1.HashData(issuer.SubjectName.RawData));
            request.WriteOctetString(SHA1.HashData(issuer.PublicKey.EncodedKeyValue.RawData));
            request.WriteInteger(certificate.SerialNumberBytes.Span);
        }
        if (Fetch(url, request.Encode()) is not { } reply) return null;
        try
        {
            var response = new AsnReader(reply, AsnEncodingRules.DER).ReadSequence();
            if (!response.ReadEnumeratedBytes().Span.SequenceEqual(new byte[] { 0 })) return null;
            var bytes = response.ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)).ReadSequence();
            bytes.ReadObjectIdentifier();
            return bytes.ReadOctetString();
        }
        catch (AsnContentException)
        {
            return null;
        }
    }
}
