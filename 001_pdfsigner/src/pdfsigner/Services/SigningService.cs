/*
 * Signs PDF files with a store certificate through Syncfusion and can add a second, archive-stage
 * document timestamp. Sources that have no signed fields are first rewritten in place as PDF/A-2b.
 * SignPdf and SignPdfBatch then load the file and pass it to SignPdfCore, which draws a visible
 * CAdES/SHA-256 signature and saves it to memory. For long-term signing, the signature is
 * timestamped by a TSA configured through environment variables. The saved result is then reopened
 * to embed OCSP/CRL data and stamped again with an archive document timestamp. Failures are mapped
 * to SigningException or TimestampException with stable codes and a stage name. ReTimestamp adds
 * only a document timestamp to existing files.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using PdfSigner.Exceptions;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;
using Syncfusion.Pdf.Security;
using Syncfusion.Pdf.Interactive;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.IO;
using PdfSigner.Helpers;
using PdfSigner.Models;

namespace PdfSigner.Services;

public static class SigningService
{
    // Placeholder sizes for the long-term signature and the archive timestamp.
    private const uint LONG_TERM_SIGNATURE_RESERVE_BYTES = 24576;
    private const uint DOCUMENT_TIMESTAMP_RESERVE_BYTES = 24576;
    /// <summary>
    /// Passed as the timeout argument of every TimeStampServer built below, for both the signature
    /// and the archive timestamp.
    /// </summary>
    private const int TSA_TIMEOUT_SECONDS = 30;

    /// <summary>
    /// Builds a new server object on each call from an already validated configuration, so the
    /// signature and archive stages never share one instance.
    /// </summary>
    private static TimeStampServer CreateTimeStampServer(TimestampConfiguration configuration) =>
        new(configuration.Url, configuration.Username, configuration.Password, TSA_TIMEOUT_SECONDS);

    /// <summary>
    /// Walks the InnerException chain from the outside in, and the first matching level decides.
    /// For example, an IOException wrapping an OverflowException returns true at the outer level.
    /// An OverflowException wrapping an EndOfStreamException returns false. A chain with neither
    /// kind returns false.
    /// </summary>
    private static bool IsTimestampReplyFailure(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // OverflowException means the caller-supplied byte limit was
            // rejected before reading, so it is not a TSA reply parse error.
            if (current is OverflowException)
                return false;

            if (current is EndOfStreamException or System.IO.IOException or
                ArgumentOutOfRangeException or IndexOutOfRangeException or InvalidCastException)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The stage string is carried into the exception so callers can tell whether the signature
    /// timestamp or the archive timestamp lacked configuration. The URL and username are trimmed,
    /// but the password is not. A whitespace-only value is still rejected by the blank check.
    /// </summary>
    private static TimestampConfiguration RequireTimestampConfiguration(string stage)
    {
        // TSA credentials are runtime inputs. Treat any missing/malformed
        // setting as an ordinary stable failure rather than an unhandled crash.
        var rawUrl = Environment.GetEnvironmentVariable("ESIGN_TSA_URL")?.Trim() ?? "";
        var username = Environment.GetEnvironmentVariable("ESIGN_TSA_USERNAME")?.Trim() ?? "";
        var password = Environment.GetEnvironmentVariable("ESIGN_TSA_PASSWORD") ?? "";
        if (string.IsNullOrWhiteSpace(rawUrl) || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            throw new TimestampException("TSA_UNREACHABLE", "TSA konfiguracija nije dostupna.", stage);
        }

        // A relative value such as "tsa/ts" fails the absolute parse. An absolute "ftp:" URL
        // parses but fails the scheme test. Both cases use the same TSA_UNREACHABLE code as
        // missing settings, with a different message.
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var url)
            || (url.Scheme != Uri.UriSchemeHttp && url.Scheme != Uri.UriSchemeHttps))
        {
            throw new TimestampException("TSA_UNREACHABLE", "TSA konfiguracija nije ispravna.", stage);
        }
        return new TimestampConfiguration(url, username, password);
    }

    /// <summary>
    /// Unlike the reply check, this has no early exit: any level of the chain matching a transport
    /// or timeout type returns true. In SignPdfCore it is tested after the reply filter, so a chain
    /// matching both is reported as an invalid reply once the signer has run.
    /// </summary>
    private static bool IsTimestampTransportFailure(Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            // Syncfusion can surface an unreachable TSA as an unwrapped
            // .NET transport/timeout exception. They are environmental, not
            // signer/certificate defects, and must map to a stable code.
            if (current is System.Net.Http.HttpRequestException
                || current is System.Net.WebException
                || current is TimeoutException
                || current is TaskCanceledException)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only RequireTimestampConfiguration creates this, so Url is always absolute http/https and
    /// both credentials are non-blank.
    /// </summary>
    private sealed record TimestampConfiguration(Uri Url, string Username, string Password);

    /// <summary>
    /// Signs one file with explicit or automatic placement. pageNum 0 selects the last page, and an
    /// exact 0,0 position auto-places the box. The source may be rewritten in place before signing,
    /// and signedPdf is created or overwritten.
    /// </summary>
    public static void SignPdf(string thumbprint, string sourcePdf,
                                string signedPdf, string company, string pib,
                                string owner, string address, string reason, float x, float y, float w,
                                float h, int pageNum, string position, string logoPath, bool longTerm, string signatureImagePath = "")
    {
        // If the source is already a signed/form PDF, skip PDF/A-2b conversion.
        // Renumbering object streams and merging a new signature into an existing
        // document corrupts its xref (breaks validators and the Decrypt command).
        if (!HasExistingSignatures(sourcePdf))
            ConvertToPdfA2b(sourcePdf, sourcePdf);

        using var sourceStream = new FileStream(sourcePdf, FileMode.Open, FileAccess.Read);
        var loadedDocument = new PdfLoadedDocument(sourceStream);
        // Conformance is set to PDF/A-2b even when the conversion above was skipped because the
        // file already had signatures.
        loadedDocument.Conformance = PdfConformanceLevel.Pdf_A2B;
        loadedDocument.DocumentInformation.Author = owner;

        var certificate = CertificateService.GetCertificate(thumbprint, false);
        var result = SignPdfCore(loadedDocument, certificate, company, address,
            reason, x, y, w, h, pageNum, position, logoPath, longTerm, signatureImagePath);

        using var fs = new FileStream(signedPdf, FileMode.Create, FileAccess.ReadWrite);
        // MemoryStream.WriteTo copies the whole buffer regardless of Position, so the unrewound
        // stream from SignPdfCore is written in full.
        result.WriteTo(fs);
    }

    /// <summary>
    /// Batch variant: fixed reason, a 116×33 box auto-placed with the "BR" position code on the
    /// last page, and always long-term, so the TSA environment settings are required. The caller
    /// receives and owns the temporary output file.
    /// </summary>
    public static string SignPdfBatch(SignFilesData data, FileData fileData, X509Certificate2 certificate, string logoPath)
    {
        // If the source already has signatures, skip PDF/A-2b conversion.
        if (!HasExistingSignatures(fileData.Path))
            ConvertToPdfA2b(fileData.Path, fileData.Path);

        using var sourceStream = new FileStream(fileData.Path, FileMode.Open, FileAccess.Read);
        var loadedDocument = new PdfLoadedDocument(sourceStream);
        // With these sizes the generated signature image is 348×99 pixels (three times the box).
        float w = 116f, h = 33f;
        var pageCount = loadedDocument.Pages.Count;
        var result = SignPdfCore(loadedDocument, certificate, data.Company, data.Address,
            "Digitalizacija dokumenta", 0, 0, w, h, pageCount, "BR", logoPath, longTerm: true);
        // A GUID file name keeps temporary outputs from different files in a batch from colliding.
        var tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"{Guid.NewGuid()}.pdf");
        using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.ReadWrite))
            result.WriteTo(fs);
        return tempPath;
    }

    /// <summary>
    /// Builds the signature, saves it to memory, and for long-term signing adds LTV data and an
    /// archive timestamp. The document is closed on the appearance, save and success paths. A
    /// page-range or TSA-configuration failure is thrown before any of these, without closing it.
    /// </summary>
    private static MemoryStream SignPdfCore(PdfLoadedDocument document, X509Certificate2 certificate,
                                              string company, string address, string reason,
                                              float x, float y, float w, float h, int pageNum,
                                              string position, string logoPath, bool longTerm, string signatureImagePath = "")
    {
        // Example: in a 5-page document pageNum 0 becomes 5. A value of 6 or -1 then fails the
        // range check with SIGN_PAGE_OUT_OF_RANGE.
        if (pageNum == 0)
            pageNum = document.Pages.Count;

        if (pageNum < 1 || pageNum > document.Pages.Count)
            throw new SigningException("SIGN_PAGE_OUT_OF_RANGE", $"Broj stranice {pageNum} je van opsega. Dokument ima {document.Pages.Count} stranica.");

        // Read before any signature object exists, so missing TSA settings fail before the
        // document is touched. The value is null for short-term signing and is only dereferenced
        // under longTerm.
        var timestampConfiguration = longTerm
            ? RequireTimestampConfiguration("signature_timestamp")
            : null;

        // Snapshot the field names that are ALREADY signed before this signing
        // round, so the NEW signature can be identified afterwards as "any
        // signed field whose name was not signed before this round".
        var previouslySignedFields = PdfSigner.Services.SigningService.CollectSignedFieldNames(document);

        // The same chain goes to the external signer and later to CreateLongTermValidity.
        var chain = CertificateService.BuildCertificateChain(certificate);

        var signer = new StoreExternalSigner(certificate);
        // pageNum is one-based, so it is converted to the zero-based page index here.
        var pdfSignature = new PdfSignature(document, document.Pages[pageNum - 1],
            null, "Signature");
        pdfSignature.Settings.CryptographicStandard = CryptographicStandard.CADES;
        pdfSignature.Settings.DigestAlgorithm = DigestAlgorithm.SHA256;
        pdfSignature.AddExternalSigner(signer, chain);

        if (longTerm)
        {
            // Short-term signatures keep the library's default reserve. Long-term ones need room
            // for the embedded timestamp token.
            pdfSignature.EstimatedSignatureSize = LONG_TERM_SIGNATURE_RESERVE_BYTES;
        }

        // Set only when an image is generated, so the finally block deletes only generated images
        // and never a caller-supplied one.
        string? tempSigImagePath = null;
        try
        {
            // Validate the placement BEFORE any rasterization/disk write. Width and
            // height feed straight into GenerateSignatureImage's bitmap allocation,
            // so non-finite or non-positive values are rejected up front. An exact
            // 0,0 still means "auto-place".
            if (!float.IsFinite(x) || !float.IsFinite(y) || !float.IsFinite(w) || !float.IsFinite(h)
                || w <= 0 || h <= 0)
            {
                // Thrown for any invalid coordinate, not only the width. It is caught below and
                // wrapped, so callers see SIGN_APPEARANCE_FAILED rather than this type.
                throw new ArgumentOutOfRangeException(nameof(w));
            }

            // A blank or whitespace path means "generate the image from the certificate name".
            var useProvidedImage = !string.IsNullOrWhiteSpace(signatureImagePath);
            if (useProvidedImage && !File.Exists(signatureImagePath))
                throw new FileNotFoundException("Slika potpisa nije pronađena.", signatureImagePath);

            var subjectCn = CertificateService.GetCommonName(certificate.Subject);
            // The cast binds before the multiplication: w = 116.7 gives 116 × 3 = 348 pixels. The
            // image is rendered at three times the box size and later scaled down to w×h by
            // DrawImage.
            var imagePath = useProvidedImage
                ? signatureImagePath!
                : (tempSigImagePath = ImageService.GenerateSignatureImage(subjectCn,
                    PdfHelpers.GetFormattedDateTime(), logoPath, (int)w * 3, (int)h * 3));

            // The using declaration ends with the try block, before finally runs, so the image
            // file is closed before the temporary copy is deleted.
            using var imageStream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var pdfImage = new PdfBitmap(imageStream);

            // Only the exact pair 0,0 triggers auto-placement. For example, x = 0, y = 10 is used
            // as given.
            if (x == 0 && y == 0)
            {
                var topLeft = PdfHelpers.GeneratePosition(document, position, w, h);
                x = topLeft.X;
                y = topLeft.Y;
            }

            pdfSignature.Bounds = new RectangleF(new PointF(x, y), new SizeF(w, h));
            // A missing appearance graphics context is turned into an exception, which the catch
            // below wraps like any other appearance failure.
            if (pdfSignature.Appearance?.Normal?.Graphics is null)
                throw new InvalidOperationException("Prikaz potpisa nije dostupan.");
            pdfSignature.Appearance.Normal.Graphics.DrawImage(pdfImage, 0, 0, w, h);
            // The generated signature image is deleted in the finally block,
            // also when drawing the appearance throws.
        }
        catch (Exception exception)
        {
            // Closing failures are swallowed so the original appearance error is the one reported.
            try { document.Close(true); } catch { }
            throw new SigningException("SIGN_APPEARANCE_FAILED", "Nije moguće pripremiti izgled potpisa.", exception);
        }
        finally
        {
            if (!string.IsNullOrWhiteSpace(tempSigImagePath))
            {
                try { File.Delete(tempSigImagePath); } catch { }
            }
        }

        pdfSignature.ContactInfo = company;
        pdfSignature.LocationInfo = address;
        pdfSignature.Reason = reason;

        // timestampConfiguration was filled at the start whenever longTerm is true.
        if (longTerm)
            pdfSignature.TimeStampServer = CreateTimeStampServer(timestampConfiguration!);

        MemoryStream resultStream;
        try
        {
            // The external signer and the TSA are invoked during Save, which is why the catches
            // below classify signer, certificate and timestamp errors at this point.
            resultStream = new MemoryStream();
            document.Save(resultStream);
        }
        catch (SigningException)
        {
            // Already classified (e.g. the store-signer null guard / a classified
            // timestamp failure). Do NOT rewrap as SIGN_SAVE_FAILED.
            try { document.Close(true); } catch { }
            throw;
        }
        catch (CertificateException)
        {
            // Propagate CertificateException unchanged — it carries a stable,
            // certificate-specific code that the caller must NOT conflate with
            // a generic SIGN_SAVE_FAILED.
            try { document.Close(true); } catch { }
            throw;
        }
        catch (NullReferenceException exception) when (longTerm && signer.SignAttempted)
        {
            try { document.Close(true); } catch { }
            // A NullReferenceException is treated as a malformed TSA reply only in long-term mode
            // after the signer was attempted. Otherwise it falls through to SIGN_SAVE_FAILED.
            throw new TimestampException("TSA_INVALID_RESPONSE", "TSA server je vratio neispravan odgovor.",
                "signature_timestamp", exception);
        }
        catch (Exception exception) when (longTerm && signer.SignAttempted && IsTimestampReplyFailure(exception))
        {
            try { document.Close(true); } catch { }
            // This filter runs before the transport filter, so an exception matching both is
            // classified as an invalid reply once signing was attempted.
            throw new TimestampException("TSA_INVALID_RESPONSE", "TSA server je vratio neispravan odgovor.",
                "signature_timestamp", exception);
        }
        catch (Exception exception) when (longTerm && IsTimestampTransportFailure(exception))
        {
            try { document.Close(true); } catch { }
            // The transport check does not require SignAttempted, so an unreachable TSA is
            // reported with this code at any point of the save.
            throw new TimestampException("TSA_UNREACHABLE",
                "Nije moguće dodati vremenski žig: " + exception.Message, "signature_timestamp", exception);
        }
        catch (Exception exception)
        {
            try { document.Close(true); } catch { }
            // Fallback for everything not classified above. The library message is appended for
            // diagnosis.
            throw new SigningException("SIGN_SAVE_FAILED",
                "Nije moguće sačuvati potpisani PDF: " + exception.Message, exception);
        }

        // Here the stream is already complete, but a close failure still fails the whole call with
        // SIGN_SAVE_FAILED.
        try { document.Close(true); } catch (Exception exception)
        {
            throw new SigningException("SIGN_SAVE_FAILED",
                "Nije moguće zatvoriti potpisani PDF: " + exception.Message, exception);
        }

        // The stream is returned with Position at its end. Callers write it with WriteTo, which
        // ignores Position.
        if (!longTerm)
            return resultStream;

        // Embed revocation data for the signer and its chain, then add an
        // archive document timestamp on top of it.
        var afterDss = AddLongTermValidationData(resultStream, previouslySignedFields, chain);
        try
        {
            using var archiveDocument = new PdfLoadedDocument(afterDss);
            // The archive timestamp is attached through the first page under the fixed name
            // "archive-timestamp" and saved as a further revision of the LTV-enriched document.
            var archiveTimestamp = new PdfSignature((archiveDocument.Pages[0] as PdfLoadedPage)!, "archive-timestamp");
            archiveTimestamp.EstimatedSignatureSize = DOCUMENT_TIMESTAMP_RESERVE_BYTES;
            archiveTimestamp.TimeStampServer = CreateTimeStampServer(timestampConfiguration!);

            var archiveStream = new MemoryStream();
            archiveDocument.Save(archiveStream);
            archiveDocument.Close(true);
            return archiveStream;
        }
        catch (NullReferenceException exception)
        {
            // At this stage no external signer runs, so any NullReferenceException is attributed
            // to the TSA reply, tagged with stage archive_timestamp.
            throw new TimestampException("TSA_INVALID_RESPONSE", "TSA server je vratio neispravan odgovor.",
                "archive_timestamp", exception);
        }
        catch (Exception exception) when (IsTimestampReplyFailure(exception))
        {
            throw new TimestampException("TSA_INVALID_RESPONSE", "TSA server je vratio neispravan odgovor.",
                "archive_timestamp", exception);
        }
        catch (Exception exception) when (IsTimestampTransportFailure(exception))
        {
            throw new TimestampException("TSA_UNREACHABLE",
                "Nije moguće dodati arhivski vremenski žig: " + exception.Message, "archive_timestamp", exception);
        }
        catch (Exception exception)
        {
            throw new SigningException("SIGN_SAVE_FAILED",
                "Nije moguće sačuvati arhivski vremenski žig: " + exception.Message, exception);
        }
    }

    /// <summary>
    /// Returns the names of fields that are already signed, compared ordinally. Unnamed fields are
    /// skipped. If reading the form throws, the names collected so far are returned. Example: a
    /// signed "Signature" and an unsigned "Sig2" give {"Signature"}.
    /// </summary>
    private static HashSet<string> CollectSignedFieldNames(PdfLoadedDocument document)
    {
        var set = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            if (document.Form?.Fields is null) return set;
            foreach (var field in document.Form.Fields)
            {
                if (field is PdfLoadedSignatureField sf && sf.IsSigned && !string.IsNullOrEmpty(sf.Name))
                    set.Add(sf.Name!);
            }
        }
        catch
        {
            // Best-effort: whatever was collected so far is returned.
        }
        return set;
    }


    // Re-open the freshly signed document, find the signature field we just
    // added (the one whose name was not present on the pre-signing snapshot
    // of signed fields), and embed long-term validation data for the chain.
    private static MemoryStream AddLongTermValidationData(MemoryStream signedStream,
                                                           HashSet<string> previouslySignedFields,
                                                           List<X509Certificate2> certificateChain)
    {
        // Declared outside the try blocks so both catch handlers below can close it.
        PdfLoadedDocument? reloaded;
        try
        {
            // Save left the position at the end, so the stream must be rewound before it can be
            // parsed again.
            signedStream.Position = 0;
            reloaded = new PdfLoadedDocument(signedStream);
        }
        catch (Exception exception)
        {
            throw new SigningException("SIGN_SAVE_FAILED", "Potpisani PDF nije moguće ponovo otvoriti: " + exception.Message, exception);
        }

        try
        {
            // The loop does not stop at the first match, so if several signed fields are absent
            // from the snapshot, the last one enumerated is chosen. A null name is looked up as an
            // empty string.
            PdfLoadedSignatureField? target = null;
            if (reloaded.Form?.Fields is not null)
            {
                foreach (var field in reloaded.Form.Fields)
                {
                    if (field is not PdfLoadedSignatureField sf) continue;
                    if (!sf.IsSigned) continue;
                    // The freshly signed field is the one whose name was NOT in
                    // the pre-signing snapshot.
                    if (!previouslySignedFields.Contains(sf.Name ?? "")) target = sf;
                }
            }
            // Happens when every signed field's name was already in the snapshot, for example when
            // the new field reused an existing signed name.
            if (target is null)
                throw new SigningException("SIGN_SAVE_FAILED", "Potpisano polje nije pronađeno posle snimanja.");

            var newSignature = target.Signature;
            // A copy of the chain list is passed, and both OCSP and CRL sources are requested.
            newSignature.CreateLongTermValidity(
                new List<X509Certificate2>(certificateChain),
                RevocationType.OcspAndCrl, true);

            if (!newSignature.EnableLtv)
            {
                // Best-effort: OCSP/CRL is not always reachable. Leave the
                // document as-is and surface a clear marker so a batch log
                // shows which files weren't embedded.
                Console.Error.WriteLine("[ltv] Revokacioni podaci (OCSP/CRL) nisu dostupni za ceo lanac sertifikata; DSS je nepotpun.");
            }

            var finalStream = new MemoryStream();
            reloaded.Save(finalStream);
            reloaded.Close(true);
            return finalStream;
        }
        catch (SigningException)
        {
            try { reloaded.Close(true); } catch { }
            // Rethrown unchanged so the "signed field not found" error keeps its own message
            // instead of being wrapped twice.
            throw;
        }
        catch (Exception exception)
        {
            try { reloaded.Close(true); } catch { }
            throw new SigningException("SIGN_SAVE_FAILED", "Nije moguće ugraditi podatke za dugoročnu validaciju: " + exception.Message, exception);
        }
    }

    // Adds a document timestamp revision to an existing PDF. Without an output
    // path the source file is replaced.
    public static string ReTimestamp(string sourcePdf, string outputPdf)
    {
        // Checked before the TSA settings, so a missing file reports SIGN_FILE_NOT_FOUND even when
        // the TSA is also unconfigured.
        if (!File.Exists(sourcePdf))
            throw new SigningException("SIGN_FILE_NOT_FOUND", "PDF fajl nije pronađen: " + sourcePdf);

        // A configuration failure is thrown before the try, and otherwise passes through the
        // TimestampException catch unchanged.
        var configuration = RequireTimestampConfiguration("archive_timestamp");
        try
        {
            using var sourceStream = new FileStream(sourcePdf, FileMode.Open, FileAccess.Read);
            var loadedDocument = new PdfLoadedDocument(sourceStream);
            // The name carries a UTC stamp with seconds resolution ("archive-timestamp-" plus 14
            // digits), so runs on the same file at different seconds get distinct field names.
            var timestampName = $"archive-timestamp-{DateTime.UtcNow:yyyyMMddHHmmss}";
            var firstPage = loadedDocument.Pages[0] as PdfLoadedPage;
            var timestamp = new PdfSignature(firstPage!, timestampName);
            timestamp.EstimatedSignatureSize = DOCUMENT_TIMESTAMP_RESERVE_BYTES;
            timestamp.TimeStampServer = CreateTimeStampServer(configuration);

            var result = new MemoryStream();
            loadedDocument.Save(result);
            loadedDocument.Close(true);

            // A null or empty output means in-place replacement. ReTimestampBatch always passes
            // the source path as output.
            var output = string.IsNullOrEmpty(outputPdf) ? sourcePdf : outputPdf;
            if (output == sourcePdf)
            {
                // The full timestamped document is written to a temporary file first, so the
                // source is deleted only after the new content exists on disk.
                var tempOut = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"{Guid.NewGuid()}.pdf");
                using (var fs = new FileStream(tempOut, FileMode.Create, FileAccess.Write))
                    result.WriteTo(fs);
                File.Delete(sourcePdf);
                File.Move(tempOut, sourcePdf);
            }
            else
            {
                using var fs = new FileStream(output, FileMode.Create, FileAccess.Write);
                result.WriteTo(fs);
            }

            return output;
        }
        catch (TimestampException)
        {
            throw;
        }
        catch (Exception exception)
        {
            // Every other failure, including file I/O, is reported as TSA_UNREACHABLE with stage
            // archive_timestamp.
            throw new TimestampException("TSA_UNREACHABLE",
                "Nije moguće dodati vremenski žig: " + exception.Message, "archive_timestamp", exception);
        }
    }

    /// <summary>
    /// Timestamps each file in place, independently. A failure is recorded with the exception
    /// message and does not stop the loop. Results keep the input order.
    /// </summary>
    public static List<ReTimestampResult> ReTimestampBatch(List<string> pdfFiles)
    {
        var results = new List<ReTimestampResult>();
        foreach (var file in pdfFiles)
        {
            try
            {
                ReTimestamp(file, file);
                results.Add(new ReTimestampResult { Path = file, Success = true, Message = "Vremenski žig uspešno dodat." });
            }
            catch (Exception exception)
            {
                results.Add(new ReTimestampResult { Path = file, Success = false, Message = exception.Message });
            }
        }
        return results;
    }

    // Returns true when the source PDF already contains at least one signed
    // AcroForm signature field.
    private static bool HasExistingSignatures(string sourcePdf)
    {
        try
        {
            using var stream = new FileStream(sourcePdf, FileMode.Open, FileAccess.Read);
            using var doc = new PdfLoadedDocument(stream);
            if (doc.Form?.Fields is null) return false;
            foreach (var field in doc.Form.Fields)
            {
                // Returns on the first signed field found. Unsigned signature fields alone do not
                // count.
                if (field is PdfLoadedSignatureField sf && sf.IsSigned)
                    return true;
            }
        }
        catch
        {
            // If we can't read the document, err on the side of not
            // re-converting — the caller will surface the original error.
            return true;
        }
        return false;
    }

    // Imports every page into a new PDF/A-2b document and writes it to the
    // output path (replacing the source when both paths are the same).
    private static void ConvertToPdfA2b(string sourcePdf, string outputPdf)
    {
        // GetTempFileName already creates an empty file at this path, and the converted bytes are
        // written over it.
        var tempPath = System.IO.Path.GetTempFileName();
        var pdfDocument = new PdfDocument(PdfConformanceLevel.Pdf_A2B);
        using (var sourceStream = new FileStream(sourcePdf, FileMode.Open, FileAccess.Read))
        using (var loaded = new PdfLoadedDocument(sourceStream))
        {
            for (var pageIndex = 0; pageIndex < loaded.Pages.Count; pageIndex++)
                pdfDocument.ImportPage(loaded, pageIndex);
            using var memoryStream = new MemoryStream();
            pdfDocument.Save(memoryStream);
            pdfDocument.Close(true);
            // The bytes reach the temporary file before the source stream is closed, and the
            // source itself is untouched until the conversion has succeeded.
            File.WriteAllBytes(tempPath, memoryStream.ToArray());
        }

        // File.Move does not overwrite by default, so an existing destination is deleted first.
        // Paths are compared as exact strings.
        if (File.Exists(outputPdf) && outputPdf != sourcePdf)
            File.Delete(outputPdf);
        if (sourcePdf == outputPdf)
            File.Delete(sourcePdf);
        // When source and output are the same path, the source was deleted just above, and this
        // move puts the converted file in its place.
        File.Move(tempPath, outputPdf);
    }
}
