/*
 * Answers whether a certificate's issuer is an active qualified trust service on the EU list of
 * trusted lists or the Serbian national list. A static set of keys is the shared state: each key
 * is either a normalized subject DN or "SKI:" plus an uppercase hex key identifier, taken from
 * service certificates. EnsureLoaded fills this set when it is empty or older than 24 hours. It
 * tries, in order, a fresh cache file, then a download of the signed lists (saved back to the
 * cache), then a stale cache file, then a bundled Serbian list. IsIssuerOnTrustedList then matches
 * the certificate's issuer DN or Authority Key Identifier against the set.
 */
using System.Collections.Concurrent;
using System.Formats.Asn1;
using System.Net.Http;
using System.Security.Cryptography.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;

namespace PdfSigner.Services;

public static class EuTrustedListChecker
{
    private static readonly XNamespace Tsl = "http://uri.etsi.org/02231/v2#";
    private const string LotlUrl = "https://ec.europa.eu/tools/lotl/eu-lotl.xml";
    private const string SerbianTrustedListUrl = "https://www.mit.gov.rs/TrustedList/TSL-RS.xml";
    private const string CacheFileName = "eu-trusted-list-cache.txt";
    private static readonly HashSet<string> QualifiedServiceTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        // ETSI EN 319 612
        "http://uri.etsi.org/TrstSvc/Svctype/CA/QC",
        "http://uri.etsi.org/TrstSvc/Svctype/Certstatus/OCSP/QC",
        "http://uri.etsi.org/TrstSvc/Svctype/TSA/QTST",
        "http://www.mit.gov.rs/TrstSvc/Svctype/CA/QC",
        "http://www.mit.gov.rs/TrstSvc/Svctype/TSA/QTST"
    };
    private static readonly HashSet<string> ActiveStatuses = new(StringComparer.OrdinalIgnoreCase)
    {
        "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/granted",
        "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/accredited",
        "http://uri.etsi.org/TrstSvc/TrustedList/Svcstatus/undersupervision",
        "http://www.mit.gov.rs/TrstSvc/TrustedList/Svcstatus/granted",
        "http://www.mit.gov.rs/TrstSvc/TrustedList/Svcstatus/accredited"
    };
    /// <summary>
    /// The bool value is always true and only the keys matter. Keys come from ParseTrustedList or
    /// from cache-file lines, and the two use the same format.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> _cachedIssuers = new();
    /// <summary>
    /// MinValue makes the time check in EnsureLoaded fail on the first call, so the first lookup
    /// always loads.
    /// </summary>
    private static DateTime _lastRefresh = DateTime.MinValue;
    private static readonly TimeSpan CacheTtl = TimeSpan.FromHours(24);
    /// <summary>
    /// Serializes refreshes so that only one thread clears and refills the shared set at a time.
    /// </summary>
    private static readonly object _refreshLock = new();

    private static string CacheFilePath
        => Path.Combine(AppContext.BaseDirectory, CacheFileName);

    private static string SeedLotlPath
        => Path.Combine(AppContext.BaseDirectory, "TrustedLists", "eu-lotl.xml");

    private static string SeedSerbianTslPath
        => Path.Combine(AppContext.BaseDirectory, "TrustedLists", "serbian-tsl.xml");

    /// <summary>
    /// Checks whether the certificate's Issuer DN matches a known qualified CA/TSA/OCSP
    /// in the downloaded EU LOTL and Serbian national TSL.
    /// </summary>
    public static bool IsIssuerOnTrustedList(X509Certificate2 certificate)
    {
        // Must run before the lookups, because it fills the set they read.
        EnsureLoaded();
        // Issuer and Subject strings come from the same platform formatting, so after uppercasing,
        // a leaf's Issuer equals the stored Subject of the CA that signed it.
        var issuerDn = NormalizeDn(certificate.Issuer);
        if (_cachedIssuers.ContainsKey(issuerDn))
            return true;

        // Also check AKI-based matching if SKI cache is available
        var aki = ExtractAuthorityKeyIdentifier(certificate);
        // This catches issuers whose DN text differs from the listed certificate but whose key
        // identifier matches the SKI stored by ParseTrustedList. Both sides use uppercase hex from
        // Convert.ToHexString.
        if (aki != null && _cachedIssuers.ContainsKey("SKI:" + aki))
            return true;

        return false;
    }

    private static void EnsureLoaded()
    {
        // This is a lock-free fast path, checked again at 75 under the lock so that threads that
        // waited do not reload. An empty set forces a reload even inside the 24-hour window.
        if (DateTime.UtcNow - _lastRefresh < CacheTtl && !_cachedIssuers.IsEmpty)
            return;

        lock (_refreshLock)
        {
            if (DateTime.UtcNow - _lastRefresh < CacheTtl && !_cachedIssuers.IsEmpty)
                return;

            // A refresh starts empty, so an issuer withdrawn from the lists doesn't stay trusted.
            _cachedIssuers.Clear();

            // A cache file written in the last 24 hours avoids any network access.
            if (TryLoadFromCacheFile())
            {
                _lastRefresh = DateTime.UtcNow;
                return;
            }

            try
            {
                // Errors for single national lists are caught inside, so the catch below is
                // reached mainly when the LOTL request itself throws (network, non-success status
                // or unparseable XML).
                DownloadAndParseTrustedLists();
                DownloadAndParseSerbianTrustedList();
                SaveCacheFile();
                _lastRefresh = DateTime.UtcNow;
            }
            catch
            {
                // A stale cache is preferred over the bundled seed once downloading has failed.
                if (TryLoadFromCacheFile(ignoreTtl: true))
                {
                    _lastRefresh = DateTime.UtcNow;
                    return;
                }
                // When even the seed adds nothing, _lastRefresh stays unchanged and the set stays
                // empty, so the next call tries the whole sequence again.
                TryLoadFromSeedFiles();
                if (!_cachedIssuers.IsEmpty)
                    _lastRefresh = DateTime.UtcNow;
            }
        }
    }

    private static bool TryLoadFromCacheFile(bool ignoreTtl = false)
    {
        if (!File.Exists(CacheFilePath))
            return false;

        // The file's write time serves as the refresh time. For example, a file written 25 hours
        // ago is rejected here unless ignoreTtl is set.
        if (!ignoreTtl && File.GetLastWriteTimeUtc(CacheFilePath) < DateTime.UtcNow - CacheTtl)
            return false;

        try
        {
            var lines = File.ReadAllLines(CacheFilePath);
            if (lines.Length == 0)
                return false;

            foreach (var line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line))
                    _cachedIssuers[line.Trim()] = true;
            }
            // A file holding only blank lines counts as a failure, so the caller moves on to the
            // next source.
            return !_cachedIssuers.IsEmpty;
        }
        catch
        {
            return false;
        }
    }

    private static void TryLoadFromSeedFiles()
    {
        try
        {
            if (File.Exists(SeedSerbianTslPath))
            {
                var doc = new XmlDocument { PreserveWhitespace = true };
                doc.Load(SeedSerbianTslPath);
                var xdoc = XDocument.Load(new XmlNodeReader(doc));
                ParseTrustedList(xdoc);
            }
        }
        catch
        {
            // Ignore seed file errors
        }
    }

    /// <summary>
    /// Writes one key per line, sorted so that repeated saves of the same set give identical files.
    /// </summary>
    private static void SaveCacheFile()
    {
        try
        {
            File.WriteAllLines(CacheFilePath, _cachedIssuers.Keys.Order());
        }
        catch
        {
            // Ignore cache write errors
        }
    }

    private static void DownloadAndParseTrustedLists()
    {
        var lotlDoc = DownloadAndVerifyXml(LotlUrl);
        if (lotlDoc == null)
            return;

        var lotl = XDocument.Load(new XmlNodeReader(lotlDoc));
        // Each OtherTSLPointer names one national list. Its TSLLocation URL is fetched and parsed
        // into the same shared set.
        var pointers = lotl.Descendants(Tsl + "OtherTSLPointer");

        foreach (var ptr in pointers)
        {
            var location = ptr.Element(Tsl + "TSLLocation")?.Value;
            if (string.IsNullOrWhiteSpace(location))
                continue;
            // Only XML trusted lists are parsed, and pointers to other formats are skipped.
            if (!location.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) &&
                !location.EndsWith(".xtsl", StringComparison.OrdinalIgnoreCase))
                continue;
            // Skips pointers that lead back to the LOTL itself.
            if (location.Contains("eu-lotl.xml", StringComparison.OrdinalIgnoreCase))
                continue;

            try
            {
                var tslDoc = DownloadAndVerifyXml(location);
                if (tslDoc == null)
                    continue;

                var tsl = XDocument.Load(new XmlNodeReader(tslDoc));
                ParseTrustedList(tsl);
            }
            catch
            {
                // A failed national list is skipped so that the remaining countries still load.
                continue;
            }
        }
    }

    private static void DownloadAndParseSerbianTrustedList()
    {
        try
        {
            var tslDoc = DownloadAndVerifyXml(SerbianTrustedListUrl);
            if (tslDoc == null)
                return;
            var tsl = XDocument.Load(new XmlNodeReader(tslDoc));
            ParseTrustedList(tsl);
        }
        catch
        {
            // Non-critical — Serbian TL is also in LOTL
        }
    }

    private static void ParseTrustedList(XDocument doc)
    {
        // The LOTL itself holds no TrustServiceProvider elements, so this adds entries only for
        // national lists.
        var providers = doc.Descendants(Tsl + "TrustServiceProvider");

        foreach (var tsp in providers)
        {
            var services = tsp.Descendants(Tsl + "TSPService");
            foreach (var svc in services)
            {
                var svcInfo = svc.Element(Tsl + "ServiceInformation");
                if (svcInfo is null)
                    continue;

                var svcType = svcInfo.Element(Tsl + "ServiceTypeIdentifier")?.Value;
                // Only services whose type is in QualifiedServiceTypes pass this check. That
                // covers qualified CA, OCSP and time-stamping, under both the ETSI and the Serbian
                // URIs.
                if (string.IsNullOrEmpty(svcType) || !QualifiedServiceTypes.Contains(svcType))
                    continue;

                var svcStatus = svcInfo.Element(Tsl + "ServiceStatus")?.Value;
                // ServiceStatus is read from the current ServiceInformation only, so a service
                // that is now withdrawn is skipped even if it was granted before.
                if (string.IsNullOrEmpty(svcStatus) || !ActiveStatuses.Contains(svcStatus))
                    continue;

                var digitalIds = svcInfo.Descendants(Tsl + "ServiceDigitalIdentity")
                    .SelectMany(sdi => sdi.Elements(Tsl + "DigitalId"))
                ;

                foreach (var did in digitalIds)
                {
                    var x509 = did.Element(Tsl + "X509Certificate")?.Value;
                    if (string.IsNullOrWhiteSpace(x509))
                        continue;

                    try
                    {
                        var certBytes = Convert.FromBase64String(x509.Trim());
                        using var cert = new X509Certificate2(certBytes);
                        var subjectDn = NormalizeDn(cert.Subject);
                        // The service certificate's subject is what certificates issued by that
                        // service carry as their Issuer.
                        _cachedIssuers[subjectDn] = true;

                        // Also cache the SKI as hex for AKI-based fallback matching
                        var ski = ExtractSubjectKeyIdentifier(cert);
                        if (ski != null)
                            _cachedIssuers["SKI:" + ski] = true;
                    }
                    catch
                    {
                        // Skip unparseable certificates
                    }
                }
            }
        }
    }

    /// <summary>
    /// Downloads a URL and verifies its XML signature (enveloped signature).
    /// Logs a warning and returns null if signature verification fails.
    /// </summary>
    private static XmlDocument? DownloadAndVerifyXml(string url)
    {
        // A new client is created for each URL, with a 30-second limit per request.
        using var http = new HttpClient();
        http.Timeout = TimeSpan.FromSeconds(30);
        http.DefaultRequestHeaders.Add("User-Agent", "Dorriro-eSIGN/1.0");

        // Blocks synchronously on the async calls, because the whole refresh runs inside a lock.
        var response = http.GetAsync(url).GetAwaiter().GetResult();
        // A non-2xx response throws here and propagates to the caller. Only a failed signature
        // makes this method return null.
        response.EnsureSuccessStatusCode();
        var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();

        // Whitespace must be kept, or the canonicalized content would differ from what was signed
        // and the digest check would fail.
        var doc = new XmlDocument { PreserveWhitespace = true };
        using (var ms = new MemoryStream(bytes))
        {
            doc.Load(ms);
        }

        // Verify XML signature (enveloped)
        if (!VerifyXmlSignature(doc))
        {
            Console.Error.WriteLine($"[TL-WARN] XML signature verification failed or missing for: {url}");
            return null;
        }

        return doc;
    }

    /// <summary>
    /// Verifies the XML digital signature embedded in an XmlDocument (enveloped signature).
    /// Extracts the signing certificate from the signature's KeyInfo, which must chain to a trusted root.
    /// </summary>
    private static bool VerifyXmlSignature(XmlDocument doc)
    {
        try
        {
            var nsManager = new XmlNamespaceManager(doc.NameTable);
            nsManager.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");

            // Uses the first ds:Signature found anywhere in the document.
            var signatureNode = doc.SelectSingleNode("//ds:Signature", nsManager);
            if (signatureNode == null)
                return false;

            var signedXml = new SignedXml(doc);
            signedXml.LoadXml((XmlElement)signatureNode);

            // Extract certificate from KeyInfo
            X509Certificate2? signingCert = null;
            // The first X509Certificate2 found in any KeyInfoX509Data clause is treated as the
            // signer. The loop stops at the first one.
            foreach (KeyInfoClause clause in signedXml.KeyInfo)
            {
                if (clause is KeyInfoX509Data x509Data)
                {
                    foreach (var certObj in x509Data.Certificates)
                    {
                        if (certObj is X509Certificate2 cert)
                        {
                            signingCert = cert;
                            break;
                        }
                    }
                }
                if (signingCert != null)
                    break;
            }

            // Verify() builds and validates a chain to a root in the local trust store, so a
            // certificate that merely appears in KeyInfo is not enough.
            if (signingCert == null || !signingCert.Verify())
                return false;

            // verifySignatureOnly skips certificate validation inside SignedXml, because the chain
            // was already checked above.
            return signedXml.CheckSignature(signingCert, verifySignatureOnly: true);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Extracts the Authority Key Identifier (keyIdentifier bytes as hex) from a certificate's AKI extension.
    /// </summary>
    private static string? ExtractAuthorityKeyIdentifier(X509Certificate2 cert)
    {
        // The extension value is DER: SEQUENCE { [0] keyIdentifier OPTIONAL, [1]
        // authorityCertIssuer OPTIONAL, [2] serial OPTIONAL }.
        var akiExt = cert.Extensions["2.5.29.35"]; // AuthorityKeyIdentifier OID
        if (akiExt == null) return null;

        try
        {
            // AKI is a sequence containing optional [0] keyIdentifier (OCTET STRING)
            var reader = new AsnReader(akiExt.RawData, AsnEncodingRules.DER);
            var outerSeq = reader.ReadSequence();
            if (outerSeq.HasData)
            {
                // Context tag 0 = keyIdentifier
                if (outerSeq.PeekTag().TagValue == 0)
                {
                    var keyId = outerSeq.ReadOctetString(new Asn1Tag(TagClass.ContextSpecific, 0));
                    return Convert.ToHexString(keyId);
                }
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Extracts the Subject Key Identifier (hex) from a certificate's SKI extension.
    /// </summary>
    private static string? ExtractSubjectKeyIdentifier(X509Certificate2 cert)
    {
        var skiExt = cert.Extensions["2.5.29.14"]; // SubjectKeyIdentifier OID
        if (skiExt == null) return null;

        try
        {
            var reader = new AsnReader(skiExt.RawData, AsnEncodingRules.DER);
            // Unlike AKI, the SKI extension value is a bare OCTET STRING, so it is read without an
            // enclosing sequence.
            var keyId = reader.ReadOctetString();
            return Convert.ToHexString(keyId);
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Normalizes a distinguished name for case-insensitive comparison.
    /// </summary>
    private static string NormalizeDn(string dn)
    {
        // Only case and outer whitespace are normalized. A DN with different spacing or RDN order
        // still produces a different key. A null input gives an empty string.
        return (dn ?? "").Trim().ToUpperInvariant();
    }
}
