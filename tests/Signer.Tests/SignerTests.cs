using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Dorriro.Tests;
using Syncfusion.Drawing;
using Syncfusion.Pdf.Parsing;
using Syncfusion.Pdf.Security;
using Xunit;

namespace Signer.Tests;

/// <summary>Each signer job run as its users run it, against the TSA stand-in and the test's own certificates.</summary>
public class SignerTests : IClassFixture<SignerFixture>
{
    private readonly SignerFixture _f;

    public SignerTests(SignerFixture fixture)
    {
        _f = fixture;
    }

    /// <summary>
    /// Each run gets the fixture's TSA settings, and only the last JSON line of stdout is read.
    /// </summary>
    private JsonElement Run(params string[] args) => ProgramRunner.LastJson(ProgramRunner.Run(SignerFixture.Signer, _f.Tsa, args).Out);

    private JsonElement RunWith(Dictionary<string, string> environment, params string[] args) =>
        ProgramRunner.LastJson(ProgramRunner.Run(SignerFixture.Signer, environment, args).Out);

    private static string Code(JsonElement json) => json.GetProperty("ErrorCode").GetString()!;

    /// <summary>
    /// Fills the fixed leading arguments. As the checks below show, the rest add X, Y, width,
    /// height and page, then further options.
    /// </summary>
    private string Sign(X509Certificate2 certificate, string input, string output, params string[] rest) =>
        Code(Run(["--sign-file", certificate.Thumbprint, input, output, "", "Dorriro", "123", "Vlasnik", "Beograd", "Odobreno", .. rest]));

    [Fact]
    public void Help_is_shown_and_an_unknown_command_is_refused()
    {
        // A null environment means no TSA settings are passed to this run.
        Assert.Contains("--sign-file", ProgramRunner.Run(SignerFixture.Signer, null, "--help").Out);
        Assert.Equal("UNKNOWN_COMMAND", Code(Run("--nepoznato")));
    }

    [Fact]
    public void Get_certificates_lists_the_store_with_one_recommended()
    {
        // A known CA's name in the issuer of a self-made certificate doesn't make it qualified.
        var named = _f.AddCertificate("Potpisnik PKS", qualified: false, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        var list = JsonDocument.Parse(ProgramRunner.Run(SignerFixture.Signer, null, "--get-certificates").Out).RootElement;
        var mine = list.EnumerateArray().Where(c => c.GetProperty("Thumbprint").GetString() == _f.Plain.Thumbprint).Single();
        Assert.Equal("Petar Petrović", mine.GetProperty("CN").GetString());
        Assert.Equal("signing", mine.GetProperty("Purpose").GetString());
        // Exactly one certificate in the whole CurrentUser/My store is recommended, not just one
        // of the fixture's.
        Assert.Single(list.EnumerateArray(), c => c.GetProperty("Recommended").GetBoolean());
        Assert.False(list.EnumerateArray().Single(c => c.GetProperty("Thumbprint").GetString() == named.Thumbprint).GetProperty("IsQualified").GetBoolean());
    }

    [Fact]
    public void Generate_image_draws_a_png_of_the_asked_size_and_variant()
    {
        // The variant follows the shape asked for: 3:1 gives landscape, 1:1 compact, 1:2 portrait.
        foreach (var (w, h, variant) in new[] { (300, 100, "landscape"), (100, 100, "compact"), (60, 120, "portrait") })
        {
            var path = Path.Combine(_f.Dir, $"potpis-{variant}.png");
            var json = Run("--generate-image", "Petar", "10.12.2026", _f.Logo, w.ToString(), h.ToString(), path);
            Assert.Equal(variant, json.GetProperty("Variant").GetString());
            using var image = new System.Drawing.Bitmap(path);
            Assert.Equal((w, h), (image.Width, image.Height));
        }
        Assert.Equal("IMAGE_LOGO_NOT_FOUND", Code(Run("--generate-image", "Petar", "danas", Path.Combine(_f.Dir, "nema.png"))));
    }

    [Fact]
    public void Sign_file_long_term_then_a_second_signature_keeps_the_first_valid()
    {
        var input = _f.NewPdf("ugovor.pdf");
        var signed = Path.Combine(_f.Dir, "ugovor-potpisan.pdf");
        // No placement arguments are given, so the expected spot below (page 2 at 459,789, 116×33)
        // is the signer's own default.
        var json = Run("--sign-file", _f.Plain.Thumbprint, input, signed, "", "Dorriro", "123", "Vlasnik", "Beograd", "Odobreno");
        Assert.True(json.GetProperty("Success").GetBoolean());
        var bytes = Encoding.Latin1.GetString(File.ReadAllBytes(signed));
        Assert.Contains("/DSS", bytes);
        Assert.Contains("/DocTimeStamp", bytes);

        var details = Run("--list-pdf-details", signed);
        var signature = details.GetProperty("Signatures").EnumerateArray().Single();
        Assert.Equal("Petar Petrović", signature.GetProperty("SignerName").GetString());
        Assert.Equal(("Odobreno", "Beograd", "Dorriro"), (signature.GetProperty("Reason").GetString(),
            signature.GetProperty("Location").GetString(), signature.GetProperty("ContactInfo").GetString()));
        Assert.Equal((2, 459f, 789f, 116f, 33f), (signature.GetProperty("PageNumber").GetInt32(), signature.GetProperty("X").GetSingle(),
            signature.GetProperty("Y").GetSingle(), signature.GetProperty("Width").GetSingle(), signature.GetProperty("Height").GetSingle()));
        Assert.True(signature.GetProperty("IsSignatureValid").GetBoolean());
        Assert.False(signature.GetProperty("IsDocumentModified").GetBoolean());
        // Plain is neither qualified nor a trusted root, so a valid, unmodified signature still
        // reports INDETERMINATE.
        Assert.Equal("INDETERMINATE", signature.GetProperty("Status").GetString());
        Assert.True(signature.GetProperty("Certificate").GetProperty("HasValidTimestamp").GetBoolean());
        var timestamp = details.GetProperty("Timestamps").EnumerateArray().Single();
        Assert.Equal("Dorriro Test TSA", timestamp.GetProperty("TSAName").GetString());
        Assert.True(timestamp.GetProperty("IsValid").GetBoolean());

        var twice = Path.Combine(_f.Dir, "ugovor-dva-potpisa.pdf");
        // Sign returns the ErrorCode, and null means the run reported no error.
        Assert.Null(Sign(_f.Qualified, signed, twice, "100", "120", "150", "50", "1", "BR", "", "false"));
        var both = Run("--list-pdf-details", twice).GetProperty("Signatures").EnumerateArray().ToList();
        Assert.Equal(2, both.Count);
        // The first signature must still cover exactly its own revision after the second one is
        // appended.
        Assert.All(both, s => Assert.True(s.GetProperty("IsSignatureValid").GetBoolean() && !s.GetProperty("IsDocumentModified").GetBoolean()));
        Assert.Equal((1, 100f, 120f, 150f, 50f), (both[1].GetProperty("PageNumber").GetInt32(), both[1].GetProperty("X").GetSingle(),
            both[1].GetProperty("Y").GetSingle(), both[1].GetProperty("Width").GetSingle(), both[1].GetProperty("Height").GetSingle()));
        // Qualified is also in CurrentUser Root, which is what lets this signature reach
        // TOTAL-PASSED.
        Assert.Equal("TOTAL-PASSED", both[1].GetProperty("Status").GetString());

        // This needs pdfsig installed at /usr/bin. Split gives one more part than there are
        // matches, so two "Signature is Valid." lines give 3 parts, minus 1 is 2.
        var pdfsig = ProgramRunner.Run("/usr/bin/pdfsig", null, twice).Out;
        Assert.Equal(2, pdfsig.Split("Signature is Valid.").Length - 1);
        Assert.Contains("archive-timestamp", pdfsig);
    }

    [Fact]
    public void Sign_file_errors_come_back_as_json()
    {
        var input = _f.NewPdf("greske.pdf");
        var output = Path.Combine(_f.Dir, "greske-izlaz.pdf");
        // With an empty TSA URL signing fails at the signature timestamp, so a timestamp is
        // required and not skipped.
        var noTsa = RunWith(new Dictionary<string, string> { ["ESIGN_TSA_URL"] = "" },
            "--sign-file", _f.Plain.Thumbprint, input, output, "");
        Assert.Equal(("TSA_UNREACHABLE", "signature_timestamp"), (Code(noTsa), noTsa.GetProperty("Stage").GetString()));
        var wrongPassword = new Dictionary<string, string>(_f.Tsa) { ["ESIGN_TSA_PASSWORD"] = "pogresna" };
        // Only the prefix is checked, since a wrong password makes TsaServer answer 401.
        Assert.StartsWith("TSA_", Code(RunWith(wrongPassword, "--sign-file", _f.Plain.Thumbprint, input, output, "")));
        Assert.Equal("CERT_NOT_FOUND", Code(Run("--sign-file", "ABCDEF", input, output, "")));
        // The PDF has two pages, so page 3 is out of range.
        Assert.Equal("SIGN_PAGE_OUT_OF_RANGE", Sign(_f.Plain, input, output, "0", "0", "116", "33", "3"));
        Assert.Equal("SIGN_APPEARANCE_FAILED", Code(Run("--sign-file", _f.Plain.Thumbprint, input, output, Path.Combine(_f.Dir, "nema.png"))));
        var expired = _f.AddCertificate("Istekao", false, DateTimeOffset.Now.AddYears(-2), DateTimeOffset.Now.AddDays(-1));
        // The certificate's validity ended a day ago, and the signer refuses it before signing.
        Assert.Equal("CERT_EXPIRED", Code(Run("--sign-file", expired.Thumbprint, input, output, "")));
        Assert.Equal("VALIDATION_INVALID_ARGS", Code(Run("--sign-file", _f.Plain.Thumbprint, input)));
        // None of the failed runs above may leave an output file behind.
        Assert.False(File.Exists(output));
    }

    [Fact]
    public void Sign_files_signs_every_file_of_the_manifest()
    {
        var manifest = Path.Combine(_f.Dir, "manifest.json");
        File.WriteAllText(manifest, JsonSerializer.Serialize(new
        {
            Thumbprint = _f.Plain.Thumbprint,
            Company = "Dorriro",
            Address = "Beograd",
            Files = new[]
            {
                new { Name = "prvi.pdf", Path = _f.NewPdf("prvi.pdf"), TypeID = "7" },
                new { Name = "drugi.pdf", Path = _f.NewPdf("drugi.pdf"), TypeID = "9" }
            }
        }));
        // Stdout has three lines. The second carries the count, and the third carries Output as a
        // JSON string that holds an array, so it is parsed twice.
        var lines = ProgramRunner.Run(SignerFixture.Signer, _f.Tsa, "--sign-files", manifest, _f.Logo).Out.Trim().Split('\n');
        Assert.Equal(3, lines.Length);
        Assert.Equal(2, JsonDocument.Parse(lines[1]).RootElement.GetProperty("SignedFilesCount").GetInt32());
        var files = JsonDocument.Parse(JsonDocument.Parse(lines[2]).RootElement.GetProperty("Output").GetString()!).RootElement;
        // TypeID values come back in manifest order.
        Assert.Equal(["7", "9"], files.EnumerateArray().Select(f => f.GetProperty("TypeID").GetString()));
        foreach (var file in files.EnumerateArray())
            Assert.Single(Run("--list-pdf-details", file.GetProperty("Path").GetString()!).GetProperty("Signatures").EnumerateArray());
    }

    [Fact]
    public void Re_timestamp_adds_a_document_timestamp_and_the_batch_reports_each_path()
    {
        var input = _f.NewPdf("arhiva.pdf");
        var output = Path.Combine(_f.Dir, "arhiva-zig.pdf");
        Assert.True(Run("--re-timestamp", input, output).GetProperty("Success").GetBoolean());
        Assert.Single(Run("--list-pdf-details", output).GetProperty("Timestamps").EnumerateArray());

        var list = Path.Combine(_f.Dir, "putanje.json");
        File.WriteAllText(list, JsonSerializer.Serialize(new[] { output, Path.Combine(_f.Dir, "nema.pdf") }));
        // One existing path and one missing, so the batch reports Success false with 1 of 2 files
        // done.
        var batch = Run("--re-timestamp-batch", list);
        Assert.Equal((false, 1, 2), (batch.GetProperty("Success").GetBoolean(), batch.GetProperty("SignedFilesCount").GetInt32(), batch.GetProperty("FilesCount").GetInt32()));
        var results = JsonDocument.Parse(batch.GetProperty("Output").GetString()!).RootElement.EnumerateArray().ToList();
        Assert.Equal([true, false], results.Select(r => r.GetProperty("Success").GetBoolean()));
        // The batch appended a second document timestamp to the file the single run had already
        // stamped.
        Assert.Equal(2, Run("--list-pdf-details", output).GetProperty("Timestamps").GetArrayLength());
    }

    [Fact]
    public void Reports_follow_the_status_rules()
    {
        var unsigned = _f.NewPdf("nepotpisan.pdf");
        var none = Run("--list-pdf-details", unsigned);
        Assert.Equal(("NO_SIGNATURES", true), (none.GetProperty("OverallStatus").GetString(), none.GetProperty("DocumentIntegrity").GetBoolean()));
        Assert.Equal("[]", ProgramRunner.Run(SignerFixture.Signer, null, "--list-pdf-certificates", unsigned).Out.Trim());
        Assert.Equal("SIGN_FILE_NOT_FOUND", Code(Run("--list-pdf-details", Path.Combine(_f.Dir, "nema.pdf"))));
        Assert.Equal("VALIDATION_INVALID_ARGS", Code(Run("--list-pdf-certificates")));

        // A qualified certificate signs: TOTAL-PASSED; one byte changed in the signed range: TOTAL-FAILED.
        var qualified = Path.Combine(_f.Dir, "kvalifikovan.pdf");
        Assert.Null(Sign(_f.Qualified, _f.NewPdf("za-kvalifikovan.pdf"), qualified, "0", "0", "116", "33", "0", "BR", "", "false"));
        Assert.Equal("TOTAL-PASSED", Run("--list-pdf-details", qualified).GetProperty("OverallStatus").GetString());
        var certificates = JsonDocument.Parse(ProgramRunner.Run(SignerFixture.Signer, null,
            "--list-pdf-certificates", qualified, "--use-trusted-list").Out).RootElement.EnumerateArray().Single();
        Assert.Equal(("Jovana Jović", true), (certificates.GetProperty("CN").GetString(), certificates.GetProperty("IsQualified").GetBoolean()));
        Assert.Equal("TOTAL-PASSED", certificates.GetProperty("Status").GetString());

        var bytes = File.ReadAllBytes(qualified);
        // The byte lands 4 characters into the first "PdfPig" text. The test takes that spot to be
        // inside the signed range, and flipping its low bit changes the byte without changing the
        // file length.
        int at = Encoding.Latin1.GetString(bytes).IndexOf("PdfPig", StringComparison.Ordinal) + 4;
        var tampered = Path.Combine(_f.Dir, "izmenjen.pdf");
        bytes[at] ^= 0x01;
        File.WriteAllBytes(tampered, bytes);
        var broken = Run("--list-pdf-details", tampered);
        Assert.Equal(("TOTAL-FAILED", false), (broken.GetProperty("OverallStatus").GetString(), broken.GetProperty("DocumentIntegrity").GetBoolean()));

        // The only signature holds a CMS without a signer: it fails and isn't dropped. A qualified but
        // untrusted self-signed certificate signs on top: valid against its own bytes, yet not TOTAL-PASSED.
        var first = Path.Combine(_f.Dir, "prvi-potpis.pdf");
        Assert.Null(Sign(_f.Plain, _f.NewPdf("za-prvi-potpis.pdf"), first, "0", "0", "116", "33", "0", "BR", "", "false"));
        var text = Encoding.Latin1.GetString(File.ReadAllBytes(first));
        var contents = System.Text.RegularExpressions.Regex.Match(text, "/Contents\\s*<([0-9A-Fa-f]+)>").Groups[1];
        // The hex is padded with '0' to the original length, so /Contents keeps its size and the
        // /ByteRange offsets still match the file.
        var noSigner = "302306092A864886F70D010702A01630140201013100300B06092A864886F70D0107013100".PadRight(contents.Length, '0');
        var malformed = Path.Combine(_f.Dir, "bez-potpisnika.pdf");
        File.WriteAllBytes(malformed, Encoding.Latin1.GetBytes(text[..contents.Index] + noSigner + text[(contents.Index + contents.Length)..]));
        var lone = Run("--list-pdf-details", malformed);
        Assert.Equal(("TOTAL-FAILED", false), (lone.GetProperty("OverallStatus").GetString(), lone.GetProperty("DocumentIntegrity").GetBoolean()));
        var untrusted = _f.AddCertificate("Nepoznati Kvalifikovani", qualified: true, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        var onTop = Path.Combine(_f.Dir, "preko-neispravnog.pdf");
        // The second signature is appended over the file whose only signature is broken.
        Assert.Null(Sign(untrusted, malformed, onTop, "100", "100", "116", "33", "1", "BR", "", "false"));
        var pair = Run("--list-pdf-details", onTop).GetProperty("Signatures").EnumerateArray().ToList();
        // The broken first signature stays listed and failed. The second is sound but stays
        // INDETERMINATE, since its self-signed certificate is not in Root.
        Assert.Equal(["TOTAL-FAILED", "INDETERMINATE"], pair.Select(s => s.GetProperty("Status").GetString()));
        Assert.True(pair[1].GetProperty("IsSignatureValid").GetBoolean());

        // A qualified certificate that had already expired when it signed: TOTAL-FAILED.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=Stari Potpisnik", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The same qcStatements value SignerFixture.AddCertificate uses, so this certificate
        // counts as qualified.
        request.CertificateExtensions.Add(new X509Extension("1.3.6.1.5.5.7.1.3", [0x30, 0x0A, 0x30, 0x08, 0x06, 0x06, 0x04, 0x00, 0x8E, 0x46, 0x01, 0x01], false));
        // Validity ended a year ago. The signer's own --sign-file refuses such a certificate, so
        // the PDF is signed through the library directly.
        using var old = request.CreateSelfSigned(DateTimeOffset.Now.AddYears(-3), DateTimeOffset.Now.AddYears(-1));
        var late = Path.Combine(_f.Dir, "posle-isteka.pdf");
        using (var input = File.OpenRead(_f.NewPdf("za-istekao.pdf")))
        using (var document = new PdfLoadedDocument(input))
        {
            var signature = new PdfSignature(document, document.Pages[0], null, "Signature");
            signature.Bounds = new RectangleF(new PointF(50, 50), new SizeF(100, 30));
            signature.AddExternalSigner(new KeySigner(key), [old]);
            using var output = File.Create(late);
            document.Save(output);
        }
        var expired = Run("--list-pdf-details", late).GetProperty("Signatures").EnumerateArray().Single();
        // The signature math checks out, and only the certificate's expiry at signing time fails
        // the status.
        Assert.True(expired.GetProperty("IsSignatureValid").GetBoolean());
        Assert.Equal("TOTAL-FAILED", expired.GetProperty("Status").GetString());
        Assert.Contains("already expired", expired.GetProperty("StatusReason").GetString());
    }

    private sealed class KeySigner(RSA key) : IPdfExternalSigner
    {
        public string HashAlgorithm => "SHA256";

        public byte[] Sign(byte[] message, out byte[] timeStampResponse)
        {
            // No timestamp response is returned, so this signature carries no timestamp.
            timeStampResponse = [];
            return key.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
    }
}
