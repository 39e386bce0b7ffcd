/*
 * Reads a PDF's signature fields and reports their signers, signature validity and timestamps.
 * ListPdfCertificates validates each signature field and returns CertificateData for its signer
 * certificates. GetPdfDetails builds a PdfDetailsResponse: it validates each field with the
 * library, re-checks the matching raw /Contents blob against its /ByteRange with SignedCms, and
 * classifies the field as a signature or a timestamp. Per-field outcomes fold into the allValid
 * and anyFailed flags, which decide the overall status. Signer lookup falls back in stages
 * (library signer certificates, then serial or non-self-signed matches, then raw PKCS#7 parsing,
 * then bare field data), and per-field exceptions are caught so one bad field does not stop the
 * rest.
 */
using Syncfusion.Pdf.Interactive;
using Syncfusion.Pdf.Parsing;
using Syncfusion.Pdf.Security;
using System.Formats.Asn1;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using PdfSigner.Models;

namespace PdfSigner.Services
{
    public static class ValidationService
    {
        /// <summary>
        /// Opens the file read-only, and errors opening or parsing the document propagate to the
        /// caller. Errors on a single field are written to standard error and that field is
        /// skipped. Returns an empty list when the document has no form or no fields.
        /// </summary>
        public static List<CertificateData> ListPdfCertificates(string pdfFile, bool useTrustedList = false)
        {
            var certData = new List<CertificateData>();
            
            using (FileStream pdfStream = new FileStream(pdfFile, FileMode.Open, FileAccess.Read))
            {
                using PdfLoadedDocument loadedDocument = new PdfLoadedDocument(pdfStream);
                
                if (loadedDocument.Form == null || loadedDocument.Form.Fields == null)
                {
                    return certData;
                }

                foreach (PdfField field in loadedDocument.Form.Fields)
                {
                    if (field is PdfLoadedSignatureField signatureField)
                    {
                        try
                        {
                            // Uses the same revocation options as GetPdfDetails, so both entry
                            // points validate a field the same way.
                            PdfSignatureValidationOptions options = new PdfSignatureValidationOptions();
                            options.ValidateRevocationStatus = true;
                            options.RevocationValidationType = RevocationValidationType.BestEffort;
                            PdfSignatureValidationResult validationResult = signatureField.ValidateSignature(options);
                            List<X509Certificate2> signerCertificates = ReadSignerCertificates(validationResult, signatureField);
                            // A field with no resolvable signer only gets a log line and adds
                            // nothing to the result.
                            if (signerCertificates.Count == 0)
                            {
                                System.Console.Error.WriteLine(
                                    "[list-pdf-certificates] Sertifikat potpisnika nije pronađen za polje " + signatureField.Name + ".");
                            }

                            foreach (X509Certificate2 signingCertificate in signerCertificates)
                            {
                                // One CertificateData is added per signer certificate, so a single
                                // field can add more than one entry.
                                CertificateData certInfo = CertificateService.BuildCertificateData(
                                    signingCertificate,
                                    signatureField,
                                    useTrustedList: useTrustedList);
                                certData.Add(certInfo);
                            }
                        }
                        catch (Exception fieldEx)
                        {
                            // Only the exception type name is logged, not its message.
                            System.Console.Error.WriteLine(
                                "[list-pdf-certificates] Polje " + signatureField.Name + " nije moguće validirati: " + fieldEx.GetType().Name);
                        }
                    }
                }
            }
            
            return certData;
        }

        /// <summary>
        /// Collects the library's signer certificates, skipping null entries. If none are found, it
        /// matches the field's own certificate serial number against result.Certificates, and that
        /// path returns at most one certificate. Returns an empty list when both sources give
        /// nothing.
        /// </summary>
        private static List<X509Certificate2> ReadSignerCertificates(
            PdfSignatureValidationResult result,
            PdfLoadedSignatureField field)
        {
            var unique = new List<X509Certificate2>();
            try
            {
                // A KeyNotFoundException while reading SignerCertificates is swallowed, so the
                // serial-number fallback still runs.
                PdfSignerCertificate[] signerCertificates = result.SignerCertificates;
                if (signerCertificates != null)
                {
                    foreach (PdfSignerCertificate signer in signerCertificates)
                    {
                        if (signer?.Certificate != null)
                        {
                            unique.Add(signer.Certificate);
                        }
                    }
                }
            }
            catch (KeyNotFoundException)
            {
            }

            if (unique.Count > 0)
            {
                return unique;
            }

            // Fallback: serijski broj sertifikata iz potpisnog polja poredi se sa
            // sertifikatima iz rezultata validacije.
            byte[] berSerialBE = field.Signature?.Certificate?.SerialNumber;
            X509Certificate2Collection certificates = result.Certificates;

            // Without a serial or a certificate collection there is nothing to compare, so the
            // still-empty list is returned.
            if (berSerialBE == null || berSerialBE.Length == 0 || certificates == null)
            {
                return unique;
            }

            // X509Certificate.GetSerialNumber() vraća serijski broj u little-endian redosledu,
            // pa se poredi sa oba redosleda serijskog broja iz polja.
            byte[] berSerialBigEndian = TrimLeadingZeros(berSerialBE);
            // Both byte orders of the field serial are tried. For example, field bytes {12,34}
            // give {12,34} and {34,12}, so a certificate whose serial reads either way matches.
            byte[] berSerialReversed = TrimLeadingZeros(berSerialBE.Reverse().ToArray());

            foreach (X509Certificate2 cert in certificates)
            {
                // GetSerialNumber returns the serial little-endian, so it is reversed to
                // big-endian and trimmed the same way before comparing.
                byte[] certSerialBigEndian = TrimLeadingZeros(cert.GetSerialNumber().Reverse().ToArray());
                if (certSerialBigEndian.AsSpan().SequenceEqual(berSerialBigEndian) ||
                    certSerialBigEndian.AsSpan().SequenceEqual(berSerialReversed))
                {
                    unique.Add(cert);
                    // Stops at the first match.
                    break;
                }
            }

            return unique;
        }

        /// <summary>
        /// Drops leading zero bytes but always keeps the last byte. So {00,00,05} becomes {05},
        /// {00} stays {00}, and an empty array comes back empty.
        /// </summary>
        private static byte[] TrimLeadingZeros(byte[] bigEndian)
        {
            int i = 0;
            while (i < bigEndian.Length - 1 && bigEndian[i] == 0)
            {
                i++;
            }
            return bigEndian[i..];
        }

        /// <summary>
        /// Opens the document twice: once as raw bytes for the PKCS#7 scan and once through
        /// PdfLoadedDocument for field access. allValid starts true and drops on any non-passing
        /// signature, invalid timestamp or field error. anyFailed turns true only for a bad
        /// signature value, a modified document, or a signed field whose validation threw.
        /// </summary>
        public static PdfDetailsResponse GetPdfDetails(string pdfFile)
        {
            PdfDetailsResponse response = new PdfDetailsResponse();
            bool allValid = true;
            bool anyFailed = false;

            // Null when the file cannot be read; ExtractSignatureFromRawPdf then returns an empty
            // result and only the library's checks count.
            byte[] pdfFileBytes = TryReadAllBytes(pdfFile);
            int sigIndex = 0;

            using (FileStream pdfStream = new FileStream(pdfFile, FileMode.Open, FileAccess.Read))
            {
                using PdfLoadedDocument loadedDocument = new PdfLoadedDocument(pdfStream);

                if (loadedDocument.Form == null || loadedDocument.Form.Fields == null)
                {
                    // With no form there are no signatures, and integrity is reported true because
                    // nothing can have failed.
                    response.OverallStatus = "NO_SIGNATURES";
                    response.DocumentIntegrity = true;
                    return response;
                }

                foreach (PdfField field in loadedDocument.Form.Fields)
                {
                    if (field is not PdfLoadedSignatureField signatureField)
                    {
                        continue;
                    }

                    // Svako potpisano polje ima svoj /Contents u fajlu, i kada njegova validacija baci izuzetak.
                    int fieldIndex = sigIndex;
                    // fieldIndex is taken before the increment, so the n-th signed field maps to
                    // the n-th /Contents match. Unsigned fields do not advance the counter.
                    if (signatureField.IsSigned) sigIndex++;

                    try
                    {
                        PdfSignatureValidationOptions options = new PdfSignatureValidationOptions
                        {
                            ValidateRevocationStatus = true,
                            RevocationValidationType = RevocationValidationType.BestEffort
                        };

                        PdfSignatureValidationResult validationResult = signatureField.ValidateSignature(options);

                        int pageNumber = FindPageNumber(loadedDocument, signatureField);
                        float sigX = signatureField.Bounds.X;
                        float sigY = signatureField.Bounds.Y;
                        float sigWidth = signatureField.Bounds.Width;
                        float sigHeight = signatureField.Bounds.Height;

                        X509Certificate2 signerCert = ExtractSignerCertificate(validationResult);
                        bool? ourCryptoValid = null;
                        // When the library yields no signer certificate, the one parsed from the
                        // raw PKCS#7 is used instead. In both branches the raw scan supplies the
                        // cryptographic verdict.
                        if (signerCert == null)
                        {
                            RawSignatureInfo raw = ExtractSignatureFromRawPdf(pdfFileBytes, fieldIndex);
                            signerCert = raw.SignerCert;
                            ourCryptoValid = raw.IsCryptographicallyValid;
                        }
                        else
                        {
                            RawSignatureInfo raw = ExtractSignatureFromRawPdf(pdfFileBytes, fieldIndex);
                            ourCryptoValid = raw.IsCryptographicallyValid;
                        }

                        // Classification uses the certificate after the raw fallback, so a
                        // timestamp whose certificate only the raw scan found is still recognized.
                        bool isTimestamp = DetectTimestamp(signatureField, signerCert);

                        if (isTimestamp)
                        {
                            ProcessTimestamp(response, signatureField, validationResult, signerCert, pageNumber, ref allValid);
                        }
                        else
                        {
                            ProcessSignature(
                                response,
                                signatureField,
                                validationResult,
                                signerCert,
                                ourCryptoValid,
                                pageNumber,
                                sigX,
                                sigY,
                                sigWidth,
                                sigHeight,
                                ref allValid,
                                ref anyFailed);
                        }
                    }
                    catch (Exception)
                    {
                        // Any exception marks the document as not fully valid. Only a signed field
                        // also counts as failed and gets a TOTAL-FAILED entry; an unsigned field
                        // adds no entry.
                        allValid = false;
                        if (signatureField.IsSigned)
                        {
                            anyFailed = true;
                            response.Signatures.Add(new SignatureInfo
                            {
                                SignatureFieldName = signatureField.Name,
                                SignerName = "N/A",
                                Status = "TOTAL-FAILED",
                                StatusReason = "The cryptographic signature could not be verified."
                            });
                        }
                    }
                }

                // Žigovi mogu doći posle potpisa u listi polja, pa se tek sada zna da li postoji važeći žig.
                bool hasValidTimestamp = response.Timestamps.Any(t => t.IsValid);
                // Applies the flag to every signature that has certificate data, so one valid
                // timestamp anywhere marks all of them as timestamped.
                foreach (SignatureInfo signature in response.Signatures)
                {
                    if (signature.Certificate != null) signature.Certificate.HasValidTimestamp = hasValidTimestamp;
                }

                // Integrity follows anyFailed only. Signatures with certificate problems but an
                // intact signature value still count as intact.
                response.DocumentIntegrity = !anyFailed;
                response.OverallStatus = DetermineOverallStatus(
                    response.Signatures.Count,
                    response.Timestamps.Count,
                    anyFailed,
                    allValid);
            }

            return response;
        }

        /// <summary>
        /// Returns a 1-based page number by matching the field's page against each loaded page by
        /// reference identity. Returns 0 when no page object matches.
        /// </summary>
        private static int FindPageNumber(PdfLoadedDocument document, PdfLoadedSignatureField field)
        {
            for (int i = 0; i < document.Pages.Count; i++)
            {
                if (ReferenceEquals(field.Page, document.Pages[i]))
                {
                    return i + 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// A certificate that CertificateService.IsTimestampingCertificate accepts decides first.
        /// Otherwise a field name containing "timestamp" in any case, such as "DocTimeStamp1", also
        /// counts. Any other field, including one without a certificate, is treated as a signature.
        /// </summary>
        private static bool DetectTimestamp(PdfLoadedSignatureField field, X509Certificate2 signerCert)
        {
            if (signerCert != null && CertificateService.IsTimestampingCertificate(signerCert))
            {
                return true;
            }

            if (field.Name != null && field.Name.Contains("timestamp", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        // Čita ceo PDF iz file path-a i servira kao byte array za raw PKCS#7 scan.
        private static byte[] TryReadAllBytes(string path)
        {
            try
            {
                // Any read error yields null rather than an exception.
                return File.ReadAllBytes(path);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Result of the raw scan; both fields stay null when the scan cannot find or decode the
        /// signature.
        /// </summary>
        private sealed class RawSignatureInfo
        {
            public X509Certificate2 SignerCert;
            public bool? IsCryptographicallyValid;  // null = unknown (cannot check without signature value)
        }

        /// <summary>
        /// Finds the signatureIndex-th /Contents hex string and the signatureIndex-th /ByteRange in
        /// the raw file, then decodes the PKCS#7. It verifies the signature over the byte ranges
        /// when they are usable, then picks a signer certificate. Every failure is swallowed and
        /// keeps whatever was already set, so callers get an empty or partial result, never an
        /// exception.
        /// </summary>
        private static RawSignatureInfo ExtractSignatureFromRawPdf(byte[] pdfBytes, int signatureIndex)
        {
            var result = new RawSignatureInfo();
            if (pdfBytes == null || pdfBytes.Length == 0) return result;

            try
            {
                byte[] rawPdf = pdfBytes;
                // Latin-1 maps each byte to exactly one char, so the regexes search the file
                // without losing or merging bytes.
                string pdfText = Encoding.GetEncoding("ISO-8859-1").GetString(rawPdf); // bijection byte ↔ char

                // 1) Svi /Contents<hex> matches — indeks odgovara signatureIndex.
                MatchCollection contentsMatches = Regex.Matches(pdfText, @"/Contents\s*<([0-9A-Fa-f\s]+)>", RegexOptions.Compiled);
                // Fewer matches than the index means there is no blob for this field, so the empty
                // result is returned.
                if (signatureIndex >= contentsMatches.Count) return result;

                Match contentsMatch = contentsMatches[signatureIndex];
                // Whitespace inside the hex string is removed before decoding, because the regex
                // allows it.
                string hexContents = Regex.Replace(contentsMatch.Groups[1].Value, @"\s+", "");
                byte[] pkcs7Bytes = HexToBytes(hexContents);
                pkcs7Bytes = TrimTrailingZeros(pkcs7Bytes);
                // Null here means the blob was nothing but zero bytes.
                if (pkcs7Bytes == null || pkcs7Bytes.Length == 0) return result;

                // 2) Pribavi /ByteRange [p0,l0,p1,l1] istog indeksa i sastavi potpisani sadržaj.
                MatchCollection byteRangeMatches = Regex.Matches(pdfText, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]", RegexOptions.Compiled);
                byte[] signedContent = null;

                if (signatureIndex < byteRangeMatches.Count)
                {
                    Match brMatch = byteRangeMatches[signatureIndex];
                    int p0 = int.Parse(brMatch.Groups[1].Value);
                    int l0 = int.Parse(brMatch.Groups[2].Value);
                    int p1 = int.Parse(brMatch.Groups[3].Value);
                    int l1 = int.Parse(brMatch.Groups[4].Value);

                    // All four values must be non-negative, and both ranges must end inside the
                    // file; otherwise signedContent stays null and nothing is verified. For [0 100
                    // 200 50], the signed content is 150 bytes: file bytes 0–99 followed by
                    // 200–249.
                    if (p0 >= 0 && l0 >= 0 && p1 >= 0 && l1 >= 0 && p0 + l0 <= rawPdf.Length && p1 + l1 <= rawPdf.Length)
                    {
                        signedContent = new byte[l0 + l1];
                        Array.Copy(rawPdf, p0, signedContent, 0, l0);
                        Array.Copy(rawPdf, p1, signedContent, l0, l1);
                    }
                }

                SignedCms cms;
                if (signedContent != null)
                {
                    // Detached mode supplies the byte-range content as the signed data, because
                    // the blob does not embed it.
                    cms = new SignedCms(new ContentInfo(signedContent), detached: true);
                    cms.Decode(pkcs7Bytes);

                    try
                    {
                        // Checks the signature value only, without chain validation. Any failure,
                        // including a digest mismatch, is recorded as false rather than thrown.
                        cms.CheckSignature(verifySignatureOnly: true);
                        result.IsCryptographicallyValid = true;
                    }
                    catch
                    {
                        result.IsCryptographicallyValid = false;
                    }
                }
                else
                {
                    // Without usable byte ranges the blob is decoded only to read certificates, so
                    // IsCryptographicallyValid stays null.
                    cms = new SignedCms();
                    cms.Decode(pkcs7Bytes);
                }

                // Ekstraktuj signer cert: prvo SignerInfo.Certificate, onda prvi sertifikat iz Certificates koji nije self-signed.
                if (cms.SignerInfos != null && cms.SignerInfos.Count > 0 && cms.SignerInfos[0].Certificate != null)
                {
                    result.SignerCert = cms.SignerInfos[0].Certificate;
                    return result;
                }

                if (cms.Certificates != null)
                {
                    X509Certificate2 firstCert = null;
                    X509Certificate2 nonSelfSigned = null;
                    foreach (X509Certificate2 cert in cms.Certificates)
                    {
                        // The first certificate is remembered, so a set of only self-signed
                        // certificates still yields one. Here self-signed means Subject equals
                        // Issuer, compared as strings ignoring case.
                        if (firstCert == null) firstCert = cert;
                        if (!string.Equals(cert.Subject, cert.Issuer, StringComparison.OrdinalIgnoreCase))
                        {
                            nonSelfSigned = cert;
                            break;
                        }
                    }
                    result.SignerCert = nonSelfSigned ?? firstCert;
                }
            }
            catch
            {
            }

            return result;
        }

        // Pretvoriti string hex bez-razmaka u byte[] — pomoćni alat za Contents /hex/ text.
    private static byte[] HexToBytes(string hex)
        {
            // Odd-length input ignores the last character; for example, "3082A" gives {0x30,
            // 0x82}.
            int n = hex.Length / 2;
            byte[] bytes = new byte[n];
            for (int i = 0; i < n; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        private static byte[] TrimTrailingZeros(byte[] bytes)
        {
            // Nule posle kodirane dužine potpisa su dopuna; potpis koji se sam završava nulom ostaje ceo.
            int encodedLength = 0;
            // ReadEncodedValue gives the length of the first BER element. If the bytes are not
            // valid BER, encodedLength stays 0 and every trailing zero is trimmed.
            try { AsnDecoder.ReadEncodedValue(bytes, AsnEncodingRules.BER, out _, out _, out encodedLength); } catch (AsnContentException) { }
            // Scans back from the end but never below encodedLength. For example, a 10-byte array
            // holding an 8-byte element and two zero padding bytes keeps exactly 8 bytes, even if
            // the element ends in zero.
            int end = bytes.Length - 1;
            while (end >= encodedLength && bytes[end] == 0) end--;
            // An array of only zeros with no parsable element yields null, which the caller treats
            // as no signature.
            if (end < 0) return null;
            byte[] result = new byte[end + 1];
            Array.Copy(bytes, result, result.Length);
            return result;
        }

        // Ekstraktuj potpisni sertifikat: prvo SignerCertificates[0].Certificate,
        // onda prvi sertifikat iz Certificates koji nije self-signed (issuer != subject), inače prvi sertifikat.
        private static X509Certificate2 ExtractSignerCertificate(PdfSignatureValidationResult r)
        {
            // Each stage has its own try, so an exception while reading SignerCertificates still
            // lets the Certificates stage run. A null result, null collections or errors in both
            // stages give null.
            if (r == null) return null;
            try
            {
                // 1) Povezani SignerInfo cert
                if (r.SignerCertificates != null
                    && r.SignerCertificates.Length > 0
                    && r.SignerCertificates[0].Certificate != null)
                {
                    return r.SignerCertificates[0].Certificate;
                }
            }
            catch { }

            try
            {
                // 2) Prvi sertifikat koji nije self-signed (issuer != subject)
                X509Certificate2Collection col = r.Certificates;
                if (col != null)
                {
                    X509Certificate2 firstCert = null;
                    X509Certificate2 nonSelfSigned = null;
                    foreach (X509Certificate2 cert in col)
                    {
                        // Null entries are skipped, so they never become firstCert.
                        if (cert == null) continue;
                        if (firstCert == null) firstCert = cert;
                        if (!string.Equals(cert.Subject, cert.Issuer, StringComparison.OrdinalIgnoreCase))
                        {
                            nonSelfSigned = cert;
                            break;
                        }
                    }
                    if (nonSelfSigned != null) return nonSelfSigned;
                    if (firstCert != null) return firstCert;
                }
            }
            catch { }

            return null;
        }

        // Osnovni podaci o sertifikatu iz polja Signature.Certificate kada PKCS#7 parsing ne uspe.
        private static CertificateData BuildFallbackCertData(PdfLoadedSignatureField field)
        {
            // Returns null when the field has no certificate or reading it throws;
            // ProcessSignature then reports the signer as N/A.
            try
            {
                var certInAsn = field?.Signature?.Certificate;
                if (certInAsn == null) return null;

                string subject = certInAsn.SubjectName ?? "";
                string issuer = certInAsn.IssuerName ?? "";
                // Serial bytes are written in stored order as uppercase hex without separators;
                // for example, {0x01,0xAB} becomes "01AB".
                string serialNumberHex = certInAsn.SerialNumber != null
                    ? BitConverter.ToString(certInAsn.SerialNumber).Replace("-", "") : "";

                // All validity flags are false and the status is INDETERMINATE, because no chain,
                // revocation or trust-list check ran.
                return new CertificateData
                {
                    Subject = subject,
                    Issuer = issuer,
                    CN = CertificateService.GetCommonName(subject),
                    SerialNumber = serialNumberHex,
                    ValidFrom = certInAsn.ValidFrom,
                    ValidTo = certInAsn.ValidTo,
                    IsValid = false,
                    IsRevoked = false,
                    IsSignatureValid = false,
                    IsQualified = false,
                    HasValidTimestamp = false,
                    Status = "INDETERMINATE",
                    StatusReason = "Full chain validation was not possible (the validator could not extract the signer's X.509 certificate from the embedded PKCS#7). Basic signer details are shown, but revocation and trust-list checks were skipped.",
                    SignedDate = field?.Signature?.SignedDate
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Records one TimestampInfo based on the library's verdict. An invalid timestamp clears
        /// allValid but never sets anyFailed, so on its own it cannot make the document
        /// TOTAL-FAILED.
        /// </summary>
        private static void ProcessTimestamp(
            PdfDetailsResponse response,
            PdfLoadedSignatureField field,
            PdfSignatureValidationResult validationResult,
            X509Certificate2 signerCert,
            int pageNumber,
            ref bool allValid)
        {
            TimestampInfo tsInfo = new TimestampInfo
            {
                FieldName = field.Name,
                TimestampDate = field.Signature?.SignedDate,
                IsValid = validationResult.IsSignatureValid,
                PageNumber = pageNumber
            };

            if (signerCert != null)
            {
                tsInfo.TSAName = CertificateService.GetCommonName(signerCert.Subject);
                tsInfo.TSAIssuer = CertificateService.GetCommonName(signerCert.Issuer);
                tsInfo.TSAValidTo = signerCert.NotAfter;

                double daysRemaining = (signerCert.NotAfter - DateTime.Now).TotalDays;
                // Flags a TSA certificate that expires within 180 days from now. For example, 100
                // days left gives true, while 200 days left or an already expired certificate
                // gives false.
                tsInfo.TSAExpiresSoon = daysRemaining > 0 && daysRemaining <= 180;
            }

            response.Timestamps.Add(tsInfo);

            if (!validationResult.IsSignatureValid)
            {
                allValid = false;
            }
        }

        /// <summary>
        /// Builds one SignatureInfo and updates the flags. anyFailed is set when the signature
        /// value is bad or the document was modified after signing. allValid is cleared whenever
        /// the certificate status is not TOTAL-PASSED, including when there is no certificate data.
        /// </summary>
        private static void ProcessSignature(
            PdfDetailsResponse response,
            PdfLoadedSignatureField field,
            PdfSignatureValidationResult validationResult,
            X509Certificate2 signerCert,
            bool? ourCryptoValid,
            int pageNumber,
            float sigX,
            float sigY,
            float sigWidth,
            float sigHeight,
            ref bool allValid,
            ref bool anyFailed)
        {
            CertificateData certData = null;

            if (signerCert != null)
            {
                // Passes the raw-scan verdict along. The trusted list is never requested here,
                // while ListPdfCertificates passes its caller's choice.
                certData = CertificateService.BuildCertificateData(
                    signerCert,
                    field,
                    ourCryptoValid,
                    useTrustedList: false);
            }
            else
            {
                certData = BuildFallbackCertData(field);
            }

            // IsSignatureValid uses the raw-scan verdict when it is known and falls back to the
            // library's value when it is null.
            SignatureInfo sigInfo = new SignatureInfo
            {
                SignatureFieldName = field.Name,
                SignerName = certData?.CN ?? "N/A",
                Reason = field.Signature?.Reason,
                Location = field.Signature?.LocationInfo,
                ContactInfo = field.Signature?.ContactInfo,
                SignedDate = field.Signature?.SignedDate,
                PageNumber = pageNumber,
                X = sigX,
                Y = sigY,
                Width = sigWidth,
                Height = sigHeight,
                IsSignatureValid = ourCryptoValid ?? validationResult.IsSignatureValid,
                IsDocumentModified = validationResult.IsDocumentModified,
                Status = certData?.Status ?? "INDETERMINATE",
                StatusReason = certData?.StatusReason ?? "Signature status could not be determined.",
                Certificate = certData
            };

            response.Signatures.Add(sigInfo);

            if (!(ourCryptoValid ?? validationResult.IsSignatureValid) || validationResult.IsDocumentModified)
            {
                anyFailed = true;
            }

            // A null certData compares unequal, so a field without certificate data always clears
            // allValid.
            if (certData?.Status != "TOTAL-PASSED")
            {
                allValid = false;
            }
        }

        /// <summary>
        /// The order of checks matters. No entries at all gives NO_SIGNATURES, a failure beats
        /// everything else, and only then does allValid choose between TOTAL-PASSED and
        /// INDETERMINATE. For example, one signature with a valid value but an INDETERMINATE
        /// certificate has anyFailed false and allValid false, so the result is INDETERMINATE.
        /// </summary>
        private static string DetermineOverallStatus(
            int signatureCount,
            int timestampCount,
            bool anyFailed,
            bool allValid)
        {
            if (signatureCount == 0 && timestampCount == 0)
            {
                return "NO_SIGNATURES";
            }

            if (anyFailed)
            {
                return "TOTAL-FAILED";
            }

            if (allValid)
            {
                return "TOTAL-PASSED";
            }

            return "INDETERMINATE";
        }
    }
}
