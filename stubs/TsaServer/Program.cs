// Stand-in for a timestamp authority (RFC 3161), started by hand or by a test:
//   dotnet run --project stubs/TsaServer -- PORT USER PASSWORD
// It listens on 127.0.0.1:PORT, wants Basic USER:PASSWORD (401 otherwise) and grants every request with a
// token signed by a TSA certificate it makes at start (EKU id-kp-timeStamping, critical).
using System.Formats.Asn1;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: TsaServer PORT USER PASSWORD");
    return 2;
}

using var key = RSA.Create(2048);
var request = new CertificateRequest("CN=Dorriro Test TSA, O=Dorriro", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.8") }, critical: true));
request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
using var tsaCertificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));

var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{args[1]}:{args[2]}"));
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
listener.Start();
Console.WriteLine($"TSA listening on http://127.0.0.1:{args[0]}/");
long serial = DateTime.UtcNow.Ticks;

while (true)
{
    var context = listener.GetContext();
    using var response = context.Response;
    if (context.Request.Headers["Authorization"] != expected)
    {
        response.StatusCode = 401;
        continue;
    }
    using var body = new MemoryStream();
    context.Request.InputStream.CopyTo(body);
    if (!Rfc3161TimestampRequest.TryDecode(body.ToArray(), out var timestampRequest, out _) || timestampRequest is null)
    {
        response.StatusCode = 400;
        continue;
    }
    // Every request that decodes is granted here, whatever hash algorithm it names, whereas an RFC
    // 3161 server may answer with a rejection status such as badAlg.
    var reply = Grant(timestampRequest, tsaCertificate, Interlocked.Increment(ref serial));
    response.ContentType = "application/timestamp-reply";
    response.OutputStream.Write(reply);
}

static byte[] Grant(Rfc3161TimestampRequest request, X509Certificate2 certificate, long serial)
{
    var info = new AsnWriter(AsnEncodingRules.DER);
    using (info.PushSequence())
    {
        info.WriteInteger(1);
        // The requested policy is echoed back as given, and a fixed OID is used when none is asked
        // for; under RFC 3161 a server answers a policy it does not support with unacceptedPolicy.
        info.WriteObjectIdentifier(request.RequestedPolicyId?.Value ?? "1.3.6.1.4.1.99999.1");
        using (info.PushSequence())
        {
            using (info.PushSequence())
                info.WriteObjectIdentifier(request.HashAlgorithmId.Value!);
            info.WriteOctetString(request.GetMessageHash().Span);
        }
        info.WriteInteger(serial);
        info.WriteGeneralizedTime(DateTimeOffset.UtcNow, omitFractionalSeconds: true);
        if (request.GetNonce() is { } nonce)
            info.WriteInteger(new BigInteger(nonce.Span, isUnsigned: false, isBigEndian: true));
    }

    var signer = new CmsSigner(certificate)
    {
        IncludeOption = request.RequestSignerCertificate ? X509IncludeOption.EndCertOnly : X509IncludeOption.None,
        DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1")
    };
    // ESS signing-certificate-v2 attribute: SEQUENCE { SEQUENCE OF ESSCertIDv2 { certHash } }.
    var essCertificate = new AsnWriter(AsnEncodingRules.DER);
    using (essCertificate.PushSequence())
    using (essCertificate.PushSequence())
    using (essCertificate.PushSequence())
        essCertificate.WriteOctetString(SHA256.HashData(certificate.RawData));
    signer.SignedAttributes.Add(new AsnEncodedData("1.2.840.113549.1.9.16.2.47", essCertificate.Encode()));

    var token = new SignedCms(new ContentInfo(new Oid("1.2.840.113549.1.9.16.1.4"), info.Encode()));
    token.ComputeSignature(signer);

    var reply = new AsnWriter(AsnEncodingRules.DER);
    using (reply.PushSequence())
    {
        using (reply.PushSequence())
            reply.WriteInteger(0);
        reply.WriteEncodedValue(token.Encode());
    }
    return reply.Encode();
}
