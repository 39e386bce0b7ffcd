using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using PdfSigner.Exceptions;
using PdfSigner.Models;
using Syncfusion.Pdf.Parsing;
using Syncfusion.Pdf.Security;

namespace PdfSigner.Services;

public static class CertificateService
{
    private const string QC_STATEMENTS_OID = "1.3.6.1.5.5.7.1.3";
    private const string QC_COMPLIANCE_OID = "0.4.0.1862.1.1";

    // Chain status flags that don't fail the chain — untrusted root, unknown or offline
    // revocation status, and a partial chain are all non-blocking.
    private const X509ChainStatusFlags ToleratedChainStatus =
        X509ChainStatusFlags.UntrustedRoot
        | X509ChainStatusFlags.RevocationStatusUnknown
        | X509ChainStatusFlags.PartialChain
        | X509ChainStatusFlags.OfflineRevocation;

    // Known Serbian issuing CAs. Used as a fallback when the certificate's extensions
    // can't determine qualification on their own.
    private static readonly string[] QualifiedIssuers =
    {
        "Pošta Srbije", "Posta Srbije",
        "Halcom BG CA PL e-signature", "Halcom BG",
        "MUP CA", "MUP Srbije", "MUP Republike Srbije",
        "PKS", "Privredna komora",
        "E-Smart Systems",
    };

    /// <summary>
    /// Embedded snapshot of the Serbian trusted list, compiled into the assembly.
    /// </summary>
    private const string SerbianTrustedListResource = "PdfSigner.TrustedLists.serbian-tsl.xml";

    public static List<CertificateData> ListCertificates()
    {
        var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);

        var certificates = new List<CertificateData>();

        foreach (var cert in store.Certificates)
        {
            if (!cert.HasPrivateKey) continue;

            var data = BuildCertificateData(cert, null);
            certificates.Add(data);
        }

        store.Close();

        // The recommended flag is set before filtering. This is safe because the highest score is
        // always ≥ 0 whenever any certificate passes the filter, so the recommended entry
        // survives. If every score is negative, all certificates are kept.
        if (certificates.Count > 0)
        {
            // The highest-scoring certificate is marked as the recommended one.
            certificates.OrderByDescending(c => c.Score).First().Recommended = true;

            // Prefer to show only certificates with a non-negative score. If that would leave
            // nothing, show everything.
            var signingOnly = certificates.Where(c => c.Score >= 0).ToList();
            if (signingOnly.Count > 0)
                certificates = signingOnly;
        }

        return certificates;
    }

    public static X509Certificate2 GetCertificate(string thumbprint, bool warmUpPrivateKey = true)
    {
        if (string.IsNullOrWhiteSpace(thumbprint))
            throw new CertificateException("CERT_NOT_FOUND", "Thumbprint sertifikata nije naveden.");

        var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.OpenExistingOnly);

        var found = store.Certificates.Find(
            X509FindType.FindByThumbprint, thumbprint, false);

        if (found.Count == 0)
        {
            store.Close();
            throw new CertificateException("CERT_NOT_FOUND",
                $"Sertifikat sa thumbprint-om {thumbprint} nije pronađen u Windows certificate store-u.");
        }

        var cert = found[0];

        // Validity is checked before the chain is built, so an expired or not-yet-valid
        // certificate reports CERT_EXPIRED instead of a chain error. NotBefore/NotAfter are in
        // local time, matching DateTime.Now.
        if (DateTime.Now < cert.NotBefore || DateTime.Now > cert.NotAfter)
        {
            store.Close();
            throw new CertificateException("CERT_EXPIRED",
                $"Sertifikat je istekao. Važi od {cert.NotBefore:yyyy-MM-dd} do {cert.NotAfter:yyyy-MM-dd}. " +
                $"Thumbprint: {cert.Thumbprint}");
        }

        // Every exit path from here closes the store before throwing. Any CertificateException
        // from chain validation passes through unchanged.
        try
        {
            ValidateSigningChain(cert);
        }
        catch (CertificateException)
        {
            store.Close();
            throw;
        }
        catch (CryptographicException cryptoEx)
        {
            store.Close();
            throw new CertificateException("CERT_VALIDATION_FAILED",
                $"Kriptografska greška pri validaciji sertifikata: {cryptoEx.Message}", cryptoEx);
        }

        // The private key is checked only after the certificate passes chain validation.
        if (!cert.HasPrivateKey)
        {
            store.Close();
            throw new CertificateException("CERT_NO_PRIVATE_KEY",
                $"Sertifikat sa thumbprint-om {cert.Thumbprint} nema privatni ključ.");
        }

        store.Close();

        // The store is already closed at this point. The returned certificate stays usable for key
        // access.
        if (warmUpPrivateKey)
            WarmUpPrivateKey(cert);

        return cert;
    }

    /// <summary>
    /// Certificates from the embedded Serbian trusted list
    /// (<see cref="SerbianTrustedListResource"/>): every X509Certificate element,
    /// de-duplicated by thumbprint. Loaded once per process.
    /// </summary>
    private static readonly Lazy<X509Certificate2Collection> TrustedListIssuers = new(LoadTrustedListIssuers);

    /// <summary>
    /// Every failure is caught here, so the Lazy value never caches an exception.
    /// </summary>
    private static X509Certificate2Collection LoadTrustedListIssuers()
    {
        var extra = new X509Certificate2Collection();
        try
        {
            // A missing resource yields an empty collection. Chain builds then rely on the system
            // stores alone.
            using var stream = typeof(CertificateService).Assembly.GetManifestResourceStream(SerbianTrustedListResource);
            if (stream is null) return extra;
            var doc = XDocument.Load(stream);
            // Thumbprints are hex, so case is ignored when de-duplicating.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var el in doc.Descendants().Where(e => e.Name.LocalName == "X509Certificate"))
            {
                try
                {
                    var cert = new X509Certificate2(Convert.FromBase64String(el.Value.Trim()));
                    if (seen.Add(cert.Thumbprint)) extra.Add(cert);
                }
                catch (FormatException)
                {
                    // Not valid base64 — skip this entry.
                }
                catch (CryptographicException)
                {
                    // Not a usable certificate — skip this entry.
                }
            }
        }
        catch (Exception)
        {
            // Embedded trusted list unavailable — return what was collected.
        }
        return extra;
    }

    /// <summary>
    /// Builds the certificate chain with online OCSP/CRL checks (root excluded, 15 s URL
    /// timeout) and the trusted-list certificates as extra store. Throws CERT_REVOKED for
    /// revocation and CERT_CHAIN_INVALID for any status that isn't tolerated.
    /// </summary>
    internal static void ValidateSigningChain(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.ExtraStore.AddRange(TrustedListIssuers.Value);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        // The root itself is not checked for revocation.
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(15);

        if (chain.Build(certificate))
            return;

        // Build returned false. The flags from every ChainStatus entry are OR-ed together so that
        // a single mask test covers all of them.
        X509ChainStatusFlags flags = X509ChainStatusFlags.NoError;
        foreach (var status in chain.ChainStatus)
            flags |= status.Status;

        // Revocation is tested before the tolerated mask is applied, so a revoked certificate gets
        // its own CERT_REVOKED code rather than the generic chain error.
        if ((flags & X509ChainStatusFlags.Revoked) != 0)
            throw new CertificateException("CERT_REVOKED",
                "Sertifikat je opozvan. Thumbprint: " + certificate.Thumbprint);

        // Example: flags UntrustedRoot | NotTimeValid leave NotTimeValid as blocking, so this
        // throws. Flags UntrustedRoot | OfflineRevocation leave NoError, so the chain is accepted.
        var blocking = flags & ~ToleratedChainStatus;
        if (blocking != X509ChainStatusFlags.NoError)
            throw new CertificateException("CERT_CHAIN_INVALID",
                $"Lanac sertifikata nije ispravan ({blocking}) za thumbprint: {certificate.Thumbprint}.");
    }

    /// <summary>
    /// Builds the signing-certificate chain (leaf first, then its issuers) without
    /// revocation checks, so it can be embedded alongside the signature.
    /// </summary>
    public static List<X509Certificate2> BuildCertificateChain(X509Certificate2 leaf)
    {
        var chain = new List<X509Certificate2> { leaf };
        try
        {
            using var builder = new X509Chain();
            builder.ChainPolicy.ExtraStore.AddRange(TrustedListIssuers.Value);
            builder.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            builder.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            // The Build result is ignored. Whatever elements were assembled, even up to an unknown
            // CA, are embedded.
            builder.Build(leaf);
            foreach (var element in builder.ChainElements)
            {
                var candidate = element.Certificate;
                // The leaf is also the first chain element. The thumbprint check keeps it from
                // being added twice.
                if (!chain.Any(c => string.Equals(c.Thumbprint, candidate.Thumbprint, StringComparison.OrdinalIgnoreCase)))
                    chain.Add(new X509Certificate2(candidate.RawData));
            }
        }
        catch { /* keep just the leaf */ }
        return chain;
    }

    /// <summary>
    /// Signs a small sample with the certificate's private key so the key is opened
    /// before the actual signing. Works for both RSA and ECDsa keys.
    /// </summary>
    private static void WarmUpPrivateKey(X509Certificate2 certificate)
    {
        try
        {
            // RSA is tried first, then ECDsa. Keys of any other type are not warmed up.
            using var rsaKey = certificate.GetRSAPrivateKey();
            if (rsaKey is not null)
            {
                var sample = new byte[] { 1, 2, 3 };
                rsaKey.SignData(sample, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                return;
            }

            using var ecdsaKey = certificate.GetECDsaPrivateKey();
            if (ecdsaKey is not null)
            {
                var sample = new byte[] { 1, 2, 3 };
                ecdsaKey.SignData(sample, HashAlgorithmName.SHA256);
            }
        }
        catch
        {
            // Ignore: a failure here will surface again during signing.
        }
    }

    /// <summary>
    /// Builds a CertificateData for a certificate and, optionally, a signature field whose
    /// signature is validated (with revocation checks). <paramref name="externalCryptoVerdict"/>,
    /// when given, overrides the signature validity.
    /// </summary>
    public static CertificateData BuildCertificateData(
        X509Certificate2? actualCertificate, PdfLoadedSignatureField? signature, bool? externalCryptoVerdict = null, bool useTrustedList = false)
    {
        bool isSignatureValid = false;
        DateTime? signedDate = null;
        bool hasValidTimestamp = false;
        bool isDocumentModified = false;

        if (signature is not null)
        {
            try
            {
                var validationOptions = new PdfSignatureValidationOptions
                {
                    ValidateRevocationStatus = true,
                    RevocationValidationType = RevocationValidationType.Both
                };
                var validationResult = signature.ValidateSignature(validationOptions);
                isSignatureValid = validationResult.IsSignatureValid;
                isDocumentModified = validationResult.IsDocumentModified;
                signedDate = signature.Signature.SignedDate;
            }
            catch { isSignatureValid = false; }
        }
        // The external verdict applies even when the library validation above threw.
        if (externalCryptoVerdict is not null)
            isSignatureValid = externalCryptoVerdict.Value;

        bool isValidChain = false;
        // Callers must pass a non-null certificate; it is dereferenced from here on. A Verify
        // failure of any kind counts as an invalid chain.
        try { isValidChain = actualCertificate!.Verify(); } catch { }

        bool isRevoked = CheckRevocationStatus(actualCertificate!);
        bool isExpired = DateTime.Now < actualCertificate!.NotBefore || DateTime.Now > actualCertificate.NotAfter;
        bool validAtSigningTime = true;
        // With no signing date, the certificate is treated as valid at signing time.
        if (signedDate is not null)
        {
            validAtSigningTime = signedDate.Value >= actualCertificate.NotBefore &&
                                 signedDate.Value <= actualCertificate.NotAfter;
        }
        bool isQualified = CheckQualifiedCertificate(actualCertificate!, useTrustedList);

        var (purpose, purposeScore) = ScorePurpose(actualCertificate!);

        string statusReason;
        string status = DetermineValidationStatus(
            signature is not null, isSignatureValid, isDocumentModified, isValidChain, signature is not null && IsChainTrusted(actualCertificate), isRevoked, isExpired,
            validAtSigningTime, isQualified, hasValidTimestamp, signedDate, out statusReason);

        return new CertificateData
        {
            Thumbprint = actualCertificate.Thumbprint,
            Subject = actualCertificate.Subject,
            ValidFrom = actualCertificate.NotBefore,
            ValidTo = actualCertificate.NotAfter,
            CN = GetCommonName(actualCertificate.Subject),
            SerialNumber = actualCertificate.GetSerialNumberString(),
            Issuer = actualCertificate.Issuer,
            IsQualified = isQualified,
            IsRevoked = isRevoked,
            IsValid = isValidChain && !isExpired,
            IsSignatureValid = isSignatureValid,
            HasValidTimestamp = hasValidTimestamp,
            Status = status,
            StatusReason = statusReason,
            EffectiveDate = actualCertificate.GetEffectiveDateString(),
            SignedDate = signedDate,
            Purpose = purpose,
            PurposeDescription = DescribePurpose(purpose),
            Score = purposeScore
        };
    }

    /// <summary>
    /// Scores the certificate's Key Usage and Extended Key Usage extensions to classify it
    /// as "signing", "auth" or "unknown". Reads extension metadata only, no chain build.
    /// NonRepudiation key usage alone makes it "signing".
    /// </summary>
    private static (string Purpose, int Score) ScorePurpose(X509Certificate2 cert)
    {
        var keyUsage = X509KeyUsageFlags.None;
        var eku = new List<string>();
        foreach (var ext in cert.Extensions)
        {
            // If several Key Usage extensions are present, the last one wins. EKU OIDs from all
            // EKU extensions accumulate.
            if (ext is X509KeyUsageExtension ku)
                keyUsage = ku.KeyUsages;
            else if (ext is X509EnhancedKeyUsageExtension ekuExt)
            {
                foreach (var oid in ekuExt.EnhancedKeyUsages)
                    if (oid.Value is not null) eku.Add(oid.Value);
            }
        }

        bool nonRepudiation = keyUsage.HasFlag(X509KeyUsageFlags.NonRepudiation);
        bool digitalSignature = keyUsage.HasFlag(X509KeyUsageFlags.DigitalSignature);
        bool keyEncipherment = keyUsage.HasFlag(X509KeyUsageFlags.KeyEncipherment);
        bool dataEncipherment = keyUsage.HasFlag(X509KeyUsageFlags.DataEncipherment);
        bool keyAgreement = keyUsage.HasFlag(X509KeyUsageFlags.KeyAgreement);
        bool signsCerts = keyUsage.HasFlag(X509KeyUsageFlags.KeyCertSign) || keyUsage.HasFlag(X509KeyUsageFlags.CrlSign);

        bool explicitSigning = nonRepudiation;

        int score = 0;
        if (nonRepudiation) score += 10;
        if (digitalSignature) score += 2;

        // Encipherment/agreement and CA key usages count against signing.
        if (keyEncipherment) score -= 3;
        if (dataEncipherment) score -= 2;
        if (keyAgreement) score -= 3;
        if (signsCerts) score -= 10;

        // Authentication EKUs are down-ranked (client authentication, server authentication).
        if (eku.Contains("1.3.6.1.5.5.7.3.2")) score -= 10;
        if (eku.Contains("1.3.6.1.5.5.7.3.1")) score -= 5;

        // Email protection EKU.
        if (eku.Contains("1.3.6.1.5.5.7.3.4")) score += 1;

        // NonRepudiation makes it "signing" whatever the score. Examples: NonRepudiation +
        // KeyCertSign = 10 − 10 = 0 → "signing". DigitalSignature + KeyEncipherment + client-auth
        // EKU = 2 − 3 − 10 = −11 → "auth". DigitalSignature alone = 2 → "unknown".
        string purpose = explicitSigning || score >= 5
            ? "signing"
            : score <= -3
                ? "auth"
                : "unknown";

        return (purpose, score);
    }

    private static string DescribePurpose(string purpose)
    {
        return purpose switch
        {
            "signing" => "Qualified document signing — legally binding signature (recommended)",
            "auth" => "Authentication / login — not for document signing",
            _ => "General purpose — verify before using for signing"
        };
    }

    /// <summary>
    /// Revocation check: builds the chain with online OCSP/CRL checks over the entire chain,
    /// ignoring time validity, and reports whether any element is revoked.
    /// </summary>
    public static bool CheckRevocationStatus(X509Certificate2 cert)
    {
        try
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
            // Time validity is ignored so that an expired certificate can still be reported as
            // revoked.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;

            // Only a failed build is inspected. Entries whose status is exactly Revoked count.
            if (!chain.Build(cert))
            {
                foreach (var status in chain.ChainStatus)
                {
                    if (status.Status == X509ChainStatusFlags.Revoked)
                        return true;
                }
            }
            return false;
        }
        catch
        {
            return false; // Assume not revoked if we cannot check
        }
    }

    public static bool CheckQualifiedCertificate(X509Certificate2 certificate, bool useTrustedList = false)
    {
        // Primary: the ETSI QcCompliance statement in the certificate.
        if (HasQcComplianceStatement(certificate))
            return true;

        // Opt-in: check the issuer against the trusted list.
        if (useTrustedList)
        {
            try
            {
                if (EuTrustedListChecker.IsIssuerOnTrustedList(certificate))
                    return true;
            }
            catch { /* fall through to the issuer-name fallback */ }
        }

        // Fallback: issuer-name match, in case a valid cert carries no qcStatements extension
        // (or the trust-list check itself couldn't run). A self-made certificate can carry any
        // issuer name, so the name counts only when the chain leads to a trusted root.
        if (!IsChainTrusted(certificate))
            return false;

        foreach (var qualifiedIssuer in QualifiedIssuers)
        {
            // This is a case-insensitive substring match, so "PKS" matches any issuer name
            // containing those letters.
            if (certificate.Issuer.Contains(qualifiedIssuer, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Whether the certificate's chain leads to a trusted root (the trusted-list certificates as
    /// extra store), whatever its validity period now and without revocation checks: those are
    /// reported on their own.
    /// </summary>
    private static bool IsChainTrusted(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.ExtraStore.AddRange(TrustedListIssuers.Value);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid;
        // True only when the chain builds to a trusted root with no errors besides time validity.
        // Revocation is not consulted.
        return chain.Build(certificate);
    }

    private static bool HasQcComplianceStatement(X509Certificate2 certificate)
    {
        var ext = certificate.Extensions[QC_STATEMENTS_OID];
        if (ext is null) return false;

        // qcStatements (RFC 3739) is a SEQUENCE OF QCStatement; look for
        // 0.4.0.1862.1.1 (ETSI qcs-QcCompliance).
        try
        {
            var reader = new AsnReader(ext.RawData, AsnEncodingRules.DER);
            var statements = reader.ReadSequence();
            while (statements.HasData)
            {
                // Reading the inner sequence advances the outer reader past the whole statement,
                // so any statementInfo after the OID can be left unread.
                var statement = statements.ReadSequence();
                string oid = statement.ReadObjectIdentifier();
                if (oid == QC_COMPLIANCE_OID)
                    return true;
            }
        }
        catch
        {
            // Malformed extension — treat as no compliance statement.
        }

        return false;
    }

    /// <summary>
    /// Whether the certificate is a timestamping certificate: the id-kp-timeStamping EKU
    /// (1.3.6.1.5.5.7.3.8), or, failing that, a subject containing "Time Stamping", "TSA"
    /// or "Timestamp".
    /// </summary>
    public static bool IsTimestampingCertificate(X509Certificate2 certificate)
    {
        const string idKpTimeStamping = "1.3.6.1.5.5.7.3.8";

        foreach (var ext in certificate.Extensions)
        {
            if (ext is X509EnhancedKeyUsageExtension eku)
            {
                foreach (var oid in eku.EnhancedKeyUsages)
                {
                    if (oid.Value == idKpTimeStamping)
                        return true;
                }
            }
        }

        // Unlike the issuer match, this subject match is case-sensitive.
        return certificate.Subject.Contains("Time Stamping") ||
               certificate.Subject.Contains("TSA") ||
               certificate.Subject.Contains("Timestamp");
    }

    public static string GetCommonName(string subject)
    {
        // Takes the first CN= value up to the next comma. Example: "CN=Ana, O=X" → "Ana". A
        // subject with no CN yields "N/A".
        var cnMatch = Regex.Match(subject, @"CN=([^,]+)");
        return cnMatch.Success ? cnMatch.Groups[1].Value : "N/A";
    }

    /// <summary>
    /// Without a signature, reports the certificate's own state (VALID, EXPIRED, REVOKED,
    /// INVALID). With a signature: TOTAL-PASSED when the signature is valid, the document
    /// unmodified, the certificate not revoked, valid at signing time or chain-valid, its chain
    /// leading to a trusted root, and qualified; TOTAL-FAILED when the signature doesn't verify,
    /// the document was modified or the certificate was expired at signing; INDETERMINATE otherwise.
    /// </summary>
    private static string DetermineValidationStatus(
        bool hasSignatureContext,
        bool isSignatureValid,
        bool isDocumentModified,
        bool isChainValid,
        bool isChainTrusted,
        bool isRevoked,
        bool isExpired,
        bool wasValidAtSigningTime,
        bool isQualified,
        bool hasValidTimestamp,
        DateTime? signedDate,
        out string reason)
    {
        // Certificate-only context -- no signature to validate.
        if (!hasSignatureContext)
        {
            // The order matters: an expired certificate that is also revoked reports EXPIRED, not
            // REVOKED.
            if (isChainValid && !isRevoked && !isExpired)
            {
                reason = "Certificate chain is trusted and within its validity period.";
                return "VALID";
            }
            if (isExpired)
            {
                reason = "Certificate has expired.";
                return "EXPIRED";
            }
            if (isRevoked)
            {
                reason = "Certificate has been revoked by the issuer.";
                return "REVOKED";
            }
            reason = "Certificate chain could not be validated.";
            return "INVALID";
        }

        // The pass rule is tested first. A certificate that has expired since signing still passes
        // here if it was valid at the signing date and everything else holds.
        if (isSignatureValid && !isDocumentModified && !isRevoked && (wasValidAtSigningTime || isChainValid) && isChainTrusted && isQualified)
        {
            reason = "Signature is cryptographically valid, document is unmodified, and the signer's certificate is qualified and trusted.";
            return "TOTAL-PASSED";
        }

        // This is reached only when the pass rule failed. A broken signature or a modified
        // document outweighs every certificate problem.
        if (!isSignatureValid || isDocumentModified)
        {
            reason = isDocumentModified
                ? "The document was modified after it was signed."
                : "The cryptographic signature could not be verified.";
            return "TOTAL-FAILED";
        }

        // A revoked certificate without a signing date falls through to the later checks.
        if (isRevoked && signedDate is not null)
        {
            reason = "The signing certificate has been revoked, and there is no qualified timestamp proving the signature was made before revocation.";
            return "INDETERMINATE";
        }

        if (!isQualified)
        {
            reason = "The signing certificate is not on the EU/Serbian Trusted List of qualified certificates, so the signature cannot be classified as a qualified electronic signature.";
            return "INDETERMINATE";
        }

        // This is reached only for qualified certificates that are not revoked with a known
        // signing date, since earlier branches return first.
        if (isExpired && !wasValidAtSigningTime)
        {
            reason = "The signing certificate was already expired at the time of signing.";
            return "TOTAL-FAILED";
        }

        if (isExpired && wasValidAtSigningTime)
        {
            if (hasValidTimestamp)
            {
                reason = "Certificate has since expired but was valid at signing time, and a qualified timestamp proves when the signature was made.";
                return "TOTAL-PASSED";
            }

            reason = "Certificate has expired since signing, and there is no qualified timestamp proving when the signature was actually made.";
            return "INDETERMINATE";
        }

        reason = "Signature status could not be fully determined with the available validation data.";
        return "INDETERMINATE";
    }
}
