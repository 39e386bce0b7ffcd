// Part of the Syncfusion.Pdf stand-in: reads a signature dictionary's /ByteRange and /Contents back,
// builds and checks the CMS (CAdES or RFC 3161 token) with System.Security.Cryptography.Pkcs.
using System.Formats.Asn1;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Syncfusion.Pdf.Parsing;
using UglyToad.PdfPig.Tokens;

namespace Syncfusion.Pdf.Security;

internal sealed class SignatureContent
{
    private const string IdData = "1.2.840.113549.1.7.1";
    private const string IdSha256 = "2.16.840.1.101.3.4.2.1";
    private const string IdTimeStampToken = "1.2.840.113549.1.9.16.2.14";

    public byte[] SignedBytes = [];
    public bool CoversRevision;
    public SignedCms? Cms;
    public Rfc3161TimestampToken? Token;
    public X509Certificate2? Signer;
    public DateTime SignedDate;

    public static SignatureContent? Read(PdfLoadedSignatureField field)
    {
        var document = field.Document;
        var value = field.Value;
        var raw = PdfLoadedDocument.Binary(document.Get<IToken>(value!, "Contents"));
        var range = document.Get<ArrayToken>(value!, "ByteRange")?.Data.OfType<NumericToken>().Select(n => n.Long).ToArray();
        if (raw is null || range is not { Length: 4 }) return null;

        var bytes = document.Bytes;
        var result = new SignatureContent();
        if (range[0] == 0 && range[1] >= 0 && range[2] >= range[1] && range[3] >= 0 && range[2] + range[3] <= bytes.Length)
        {
            result.SignedBytes = [.. bytes.AsSpan(0, (int)range[1]), .. bytes.AsSpan((int)range[2], (int)range[3])];
            result.CoversRevision = bytes[range[1]] == '<' && bytes[range[2] - 1] == '>' && EndsRevision(bytes, range[2] + range[3]);
        }

        AsnDecoder.ReadEncodedValue(raw, AsnEncodingRules.BER, out _, out _, out int length);
        var der = raw[..length];
        if (PdfLoadedDocument.Text(document.Get<NameToken>(value!, "SubFilter")) == "ETSI.RFC3161")
        {
            if (!Rfc3161TimestampToken.TryDecode(der, out var token, out _)) return result;
            result.Token = token;
            token!.VerifySignatureForHash(token.TokenInfo.GetMessageHash().Span, HashAlgorithmName.SHA256, out result.Signer,
                token.AsSignedCms().Certificates);
            result.SignedDate = token.TokenInfo.Timestamp.LocalDateTime;
            return result;
        }

        var cms = new SignedCms(new ContentInfo(result.SignedBytes), detached: true);
        cms.Decode(der);
        result.Cms = cms;
        var signerInfo = cms.SignerInfos[0];
        result.Signer = signerInfo.Certificate;
        var signingTime = signerInfo.SignedAttributes.OfType<CryptographicAttributeObject>()
            .SelectMany(a => a.Values.OfType<Pkcs9SigningTime>()).FirstOrDefault();
        result.SignedDate = signingTime?.SigningTime.ToLocalTime()
            ?? ParseDate(PdfLoadedDocument.Text(document.Get<IToken>(value!, "M"))) ?? default;
        return result;
    }

    /// <summary>True when the signed bytes stop right after an %%EOF, i.e. cover a whole revision.</summary>
    private static bool EndsRevision(byte[] bytes, long end)
    {
        while (end > 0 && (bytes[end - 1] == '\n' || bytes[end - 1] == '\r')) end--;
        return end >= 5 && bytes.AsSpan((int)end - 5, 5).SequenceEqual("%%EOF"u8);
    }

    private static DateTime? ParseDate(string? text)
    {
        if (text is null) return null;
        var s = text.StartsWith("D:") ? text[2..] : text;
        s = s.Replace("'", "");
        string[] formats = ["yyyyMMddHHmmsszzz", "yyyyMMddHHmmss'Z'", "yyyyMMddHHmmss"];
        if (s.Length > 14 && (s[14] == '+' || s[14] == '-')) s = s[..17] + ":" + s[17..];
        return DateTimeOffset.TryParseExact(s, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date)
            ? date.LocalDateTime
            : null;
    }

    internal static string FormatDate(DateTimeOffset date)
    {
        var offset = date.Offset;
        return $"D:{date:yyyyMMddHHmmss}{(offset < TimeSpan.Zero ? '-' : '+')}{offset:hh}'{offset:mm}'";
    }

    public PdfSignatureValidationResult Validate(PdfSignatureValidationOptions options)
    {
        var result = new PdfSignatureValidationResult();
        var digest = SHA256.HashData(SignedBytes);
        if (Token is not null)
        {
            bool imprintMatches = Token.TokenInfo.GetMessageHash().Span.SequenceEqual(digest);
            result.IsSignatureValid = Signer is not null && imprintMatches;
            result.IsDocumentModified = !imprintMatches || !CoversRevision;
            result.Certificates = Token.AsSignedCms().Certificates;
        }
        else if (Cms is not null)
        {
            try
            {
                Cms.CheckSignature(verifySignatureOnly: true);
                result.IsSignatureValid = true;
            }
            catch (CryptographicException)
            {
                result.IsSignatureValid = false;
            }
            var signedDigest = Cms.SignerInfos[0].SignedAttributes.OfType<CryptographicAttributeObject>()
                .SelectMany(a => a.Values.OfType<Pkcs9MessageDigest>()).FirstOrDefault()?.MessageDigest;
            result.IsDocumentModified = signedDigest is null || !signedDigest.AsSpan().SequenceEqual(digest) || !CoversRevision;
            result.Certificates = Cms.Certificates;
        }

        if (Signer is not null)
        {
            result.SignerCertificates = [new PdfSignerCertificate(Signer)];
            if (options.ValidateRevocationStatus && IsRevoked(Signer, result.Certificates))
                result.IsSignatureValid = false;
        }
        return result;
    }

    /// <summary>Online OCSP/CRL check of the signer; a check that can't run doesn't fail the signature.</summary>
    private static bool IsRevoked(X509Certificate2 signer, X509Certificate2Collection extra)
    {
        try
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.ExtraStore.AddRange(extra);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(10);
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllFlags;
            chain.Build(signer);
            return chain.ChainStatus.Any(s => s.Status == X509ChainStatusFlags.Revoked);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>A CAdES-BES SignedData around the external signer's value over the signed attributes.</summary>
    public static byte[] BuildCades(byte[] data, IPdfExternalSigner signer, List<X509Certificate2> chain, TimeStampServer? server)
    {
        var certificate = chain[0];
        var attributes = new AsnWriter(AsnEncodingRules.DER);
        using (attributes.PushSetOf())
        {
            WriteAttribute(attributes, "1.2.840.113549.1.9.3", w => w.WriteObjectIdentifier(IdData));
            WriteAttribute(attributes, "1.2.840.113549.1.9.4", w => w.WriteOctetString(SHA256.HashData(data)));
            WriteAttribute(attributes, "1.2.840.113549.1.9.16.2.47", w =>
            {
                using var signingCertificateV2 = w.PushSequence();
                using var certs = w.PushSequence();
                using var essCertIdV2 = w.PushSequence();
                w.WriteOctetString(SHA256.HashData(certificate.RawData));
                using var issuerSerial = w.PushSequence();
                using (w.PushSequence())
                using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 4, true)))
                    w.WriteEncodedValue(certificate.IssuerName.RawData);
                w.WriteInteger(certificate.SerialNumberBytes.Span);
            });
        }
        var signedAttributes = attributes.Encode();
        var signature = signer.Sign(signedAttributes, out _);

        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier("1.2.840.113549.1.7.2");
            using var explicitContent = writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true));
            using var signedData = writer.PushSequence();
            writer.WriteInteger(1);
            using (writer.PushSetOf()) WriteAlgorithm(writer, IdSha256, false);
            using (writer.PushSequence()) writer.WriteObjectIdentifier(IdData);
            using (writer.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            {
                foreach (var c in chain) writer.WriteEncodedValue(c.RawData);
            }
            using var signerInfos = writer.PushSetOf();
            using var signerInfo = writer.PushSequence();
            writer.WriteInteger(1);
            using (writer.PushSequence())
            {
                writer.WriteEncodedValue(certificate.IssuerName.RawData);
                writer.WriteInteger(certificate.SerialNumberBytes.Span);
            }
            WriteAlgorithm(writer, IdSha256, false);
            signedAttributes[0] = 0xA0; // [0] IMPLICIT SET OF Attribute
            writer.WriteEncodedValue(signedAttributes);
            bool rsa = certificate.GetKeyAlgorithm() == "1.2.840.113549.1.1.1";
            WriteAlgorithm(writer, rsa ? "1.2.840.113549.1.1.1" : "1.2.840.10045.4.3.2", rsa);
            writer.WriteOctetString(signature);
            if (server is not null)
            {
                var token = server.GetToken(SHA256.HashData(signature));
                using (writer.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 1, true)))
                    WriteAttribute(writer, IdTimeStampToken, w => w.WriteEncodedValue(token));
            }
        }
        return writer.Encode();
    }

    private static void WriteAttribute(AsnWriter writer, string oid, Action<AsnWriter> value)
    {
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(oid);
            using (writer.PushSetOf()) value(writer);
        }
    }

    private static void WriteAlgorithm(AsnWriter writer, string oid, bool nullParameters)
    {
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(oid);
            if (nullParameters) writer.WriteNull();
        }
    }
}
