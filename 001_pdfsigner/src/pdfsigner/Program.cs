/*
 * Command-line entry point that turns the first argument into one of eight PDF operations: listing
 * store certificates, inspecting signatures in a PDF, signing one file or a JSON-described batch,
 * rendering a signature image, and adding fresh timestamps to one or many files. Each handler
 * checks its argument count and input files, calls a static service, and prints one JSON object to
 * standard output for success or failure. Failures go through PdfHelpers.WriteError with an error
 * code, so a calling process can read results from stdout alone. The license registration always
 * runs before any command is dispatched.
 */
using System;
using PdfSigner.Models;
using PdfSigner.Services;
using PdfSigner.Exceptions;
using PdfSigner.Serialization;
using PdfSigner.Helpers;

namespace PdfSigner
{
    class Program
    {
        /// <summary>
        /// The command is matched case-insensitively by lowercasing args[0], so "--Sign-File" and
        /// "--sign-file" reach the same handler; with no arguments at all the help text is printed
        /// instead.
        /// </summary>
        static void Main(string[] args)
        {
            RegisterLicense();

            if (args.Length == 0 || args[0].ToLower() == "--help")
            {
                ShowHelp();
                return;
            }

            switch (args[0].ToLower())
            {
                case "--get-certificates":
                    HandleGetCertificates();
                    break;
                case "--list-pdf-certificates":
                    HandleListPdfCertificates(args);
                    break;
                case "--list-pdf-details":
                    HandleListPdfDetails(args);
                    break;
                case "--sign-file":
                    HandleSignFile(args);
                    break;
                case "--sign-files":
                    HandleSignFiles(args);
                    break;
                case "--generate-image":
                    HandleGenerateImage(args);
                    break;
                case "--re-timestamp":
                    HandleReTimestamp(args);
                    break;
                case "--re-timestamp-batch":
                    HandleReTimestampBatch(args);
                    break;
                // An unrecognized command still produces a JSON error line rather than the help
                // text, keeping the output machine-readable.
                default:
                    PdfHelpers.WriteError("UNKNOWN_COMMAND", "Nepoznata komanda: " + args[0] + ". Koristite --help za listu komandi.", null);
                    break;
            }
        }

        /// <summary>
        /// Takes no arguments, so anything after the command word is ignored; the list is
        /// serialized through the source-generated AppJsonContext metadata rather than by
        /// reflection.
        /// </summary>
        private static void HandleGetCertificates()
        {
            var certs = CertificateService.ListCertificates();
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(certs, AppJsonContext.Default.ListCertificateData));
        }

        /// <summary>
        /// Expects the PDF path in args[1]; an argument-count error and a missing-file error are
        /// both reported and return early before any service call.
        /// </summary>
        private static void HandleListPdfCertificates(string[] args)
        {
            if (args.Length < 2) { PdfHelpers.WriteError("VALIDATION_INVALID_ARGS", "Korišćenje: signer --list-pdf-certificates PDF-FAJL", null); return; }
            string pdfPath = args[1];
            if (!System.IO.File.Exists(pdfPath)) { PdfHelpers.WriteError("SIGN_FILE_NOT_FOUND", $"PDF fajl nije pronađen: {pdfPath}", null); return; }

            // The flag is searched across the whole argument array, so its position does not
            // matter, e.g. "--list-pdf-certificates a.pdf --use-trusted-list" sets it to true.
            bool useTrustedList = Array.IndexOf(args, "--use-trusted-list") >= 0;
            // This handler has no catch block, so an exception thrown by the service propagates
            // out of Main instead of being turned into a JSON error.
            var certificates = ValidationService.ListPdfCertificates(pdfPath, useTrustedList);
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(certificates, AppJsonContext.Default.ListCertificateData));
        }

        private static void HandleListPdfDetails(string[] args)
        {
            if (args.Length < 2) { PdfHelpers.WriteError("VALIDATION_INVALID_ARGS", "Korišćenje: signer --list-pdf-details PDF-FAJL", null); return; }
            string pdfPath = args[1];
            if (!System.IO.File.Exists(pdfPath)) { PdfHelpers.WriteError("SIGN_FILE_NOT_FOUND", $"PDF fajl nije pronađen: {pdfPath}", null); return; }

            // Any exception from the analysis is reported under the single code VALIDATION_FAILED,
            // with the exception message appended to the text.
            try
            {
                var result = ValidationService.GetPdfDetails(pdfPath);
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(result, AppJsonContext.Default.PdfDetailsResponse));
            }
            catch (Exception ex)
            {
                PdfHelpers.WriteError("VALIDATION_FAILED", $"Greška pri analizi PDF-a: {ex.Message}", null);
            }
        }

        /// <summary>
        /// Parsing with the invariant culture makes "12.5" mean twelve and a half on every machine,
        /// including locales whose decimal separator is a comma; surrounding spaces are trimmed
        /// first, so " 12.5 " also parses. Invalid text throws FormatException, which the calling
        /// handler's general catch reports.
        /// </summary>
        private static float ParseFloatInvariant(string value) => float.Parse(value.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Same invariant-culture rule for whole numbers, e.g. " 3 " gives 3, while "3.0" throws
        /// because NumberStyles.Integer allows no decimal point.
        /// </summary>
        private static int ParseIntInvariant(string value) => int.Parse(value.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// The four required arguments are thumbprint, input path, output path and signature text;
        /// everything after them is positional, so to set the page in args[14] every earlier
        /// optional argument must also be supplied.
        /// </summary>
        private static void HandleSignFile(string[] args)
        {
            if (args.Length < 5)
            {
                PdfHelpers.WriteError("VALIDATION_INVALID_ARGS", "Korišćenje: signer --sign-file THUMBPRINT ULAZ IZLAZ POTPIS [FIRMA] [PIB] [VLASNIK] [ADRESA] [RAZLOG] [X] [Y] [W] [H] [STRANICA] [POZICIJA] [LOGO] [DUGOROCNO]", null);
                return;
            }

            try
            {
                string thumbprint = args[1];
                string inputFile = args[2];
                string outputFile = args[3];
                string signature = args[4];

                string firma = args.Length > 5 ? args[5] : "";
                string pib = args.Length > 6 ? args[6] : "";
                string owner = args.Length > 7 ? args[7] : "";
                string address = args.Length > 8 ? args[8] : "";
                string reason = args.Length > 9 ? args[9] : "";

                // Defaults apply only when an argument is absent: x and y start at 0, the box is
                // 116 by 33, page is 0 and the position code is "BR". An empty-string argument is
                // not absent and goes through the parser, where it throws.
                float x = args.Length > 10 ? ParseFloatInvariant(args[10]) : 0;
                float y = args.Length > 11 ? ParseFloatInvariant(args[11]) : 0;
                float width = args.Length > 12 ? ParseFloatInvariant(args[12]) : 116;
                float height = args.Length > 13 ? ParseFloatInvariant(args[13]) : 33;
                int page = args.Length > 14 ? ParseIntInvariant(args[14]) : 0;
                string position = args.Length > 15 ? args[15] : "BR";
                string logo = args.Length > 16 ? args[16] : "";
                // Long-term mode defaults to true; bool.Parse accepts only "true" or "false" in
                // any letter case, and anything else throws, which lands in the general catch as
                // SIGN_FAILED.
                bool longterm = args.Length > 17 ? bool.Parse(args[17]) : true;

                // The input file is checked only after all parsing, so a malformed number is
                // reported before a missing file would be.
                if (!System.IO.File.Exists(inputFile))
                {
                    throw new SigningException("SIGN_FILE_NOT_FOUND", $"Ulazni PDF fajl nije pronađen: {inputFile}");
                }

                SigningService.SignPdf(thumbprint, inputFile, outputFile, firma, pib, owner, address, reason, x, y, width, height, page, position, logo, longterm, signature);

                // Success is reported with the ErrorResponse shape too, carrying Success = true
                // and the output path in Output.
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new ErrorResponse { Success = true, Output = outputFile }, AppJsonContext.Default.ErrorResponse));
            }
            catch (SigningException ex)
            {
                PdfHelpers.WriteError(ex.ErrorCode, ex.Message, null);
            }
            catch (CertificateException ex)
            {
                PdfHelpers.WriteError(ex.ErrorCode, ex.Message, null);
            }
            catch (TimestampException ex)
            {
                PdfHelpers.WriteError(ex.ErrorCode, ex.Message, ex.Stage);
            }
            catch (Exception ex)
            {
                PdfHelpers.WriteError("SIGN_FAILED", ex.Message, null);
            }
        }

        /// <summary>
        /// Needs a JSON manifest path and a logo path, and both files must exist before the
        /// manifest is read.
        /// </summary>
        private static void HandleSignFiles(string[] args)
        {
            if (args.Length < 3)
            {
                PdfHelpers.WriteError("VALIDATION_INVALID_ARGS", "Korišćenje: signer --sign-files JSON-FAJL LOGO-PUTANJA", null);
                return;
            }

            try
            {
                string jsonPath = args[1];
                string logo = args[2];

                if (!System.IO.File.Exists(jsonPath))
                {
                    throw new SigningException("SIGN_FILE_NOT_FOUND", $"JSON fajl nije pronađen: {jsonPath}");
                }

                if (!System.IO.File.Exists(logo))
                {
                    throw new SigningException("IMAGE_LOGO_NOT_FOUND", $"Logo fajl nije pronađen: {logo}");
                }

                string jsonContent = System.IO.File.ReadAllText(jsonPath);
                // Deserialization uses the generated SignFilesData metadata; a literal JSON null
                // yields null and is rejected below, while malformed JSON throws and is reported
                // as SIGN_FAILED by the general catch.
                var signingData = System.Text.Json.JsonSerializer.Deserialize(jsonContent, AppJsonContext.Default.SignFilesData);
                if (signingData == null)
                {
                    throw new SigningException("VALIDATION_INVALID_JSON", "Nevažeći JSON podaci.");
                }

                // The certificate is looked up once from the manifest's thumbprint and reused for
                // every file in the batch.
                var cert = CertificateService.GetCertificate(signingData.Thumbprint, true);
                var responses = new System.Collections.Generic.List<MultiSignFileResponse>();
                // Starts at 1 because it is printed after the file is signed, so the first
                // progress line reads "1 of N" instead of "0 of N".
                int signedCount = 1;

                foreach (var fileData in signingData.Files)
                {
                    // A missing file throws and stops the whole batch: files signed earlier keep
                    // their outputs and progress lines, but the final summary line is never
                    // printed.
                    if (!System.IO.File.Exists(fileData.Path))
                    {
                        throw new SigningException("SIGN_FILE_NOT_FOUND", $"Fajl nije pronađen: {fileData.Path} ({fileData.Name})");
                    }

                    string outputPath = SigningService.SignPdfBatch(signingData, fileData, cert, logo);

                    responses.Add(new MultiSignFileResponse
                    {
                        OriginalName = fileData.Name,
                        Path = outputPath,
                        TypeID = fileData.TypeID
                    });

                    // One progress JSON line is written per signed file, so a caller reading
                    // stdout line by line sees several objects before the final one.
                    Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new ErrorResponse
                    {
                        Success = true,
                        Message = $"Fajl {signedCount} od {signingData.Files.Count} potpisan uspešno.",
                        FilesCount = signingData.Files.Count,
                        SignedFilesCount = signedCount
                    }, AppJsonContext.Default.ErrorResponse));

                    signedCount++;
                }

                // Output holds the list of signed files serialized to a JSON string and then
                // embedded as a string value, so a consumer must parse Output a second time to get
                // the array of original names, paths and type IDs.
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new ErrorResponse
                {
                    Success = true,
                    Output = System.Text.Json.JsonSerializer.Serialize(responses, AppJsonContext.Default.ListMultiSignFileResponse),
                    Message = "Svi fajlovi su uspešno potpisani."
                }, AppJsonContext.Default.ErrorResponse));
            }
            catch (SigningException ex)
            {
                PdfHelpers.WriteError(ex.ErrorCode, ex.Message, null);
            }
            catch (CertificateException ex)
            {
                PdfHelpers.WriteError(ex.ErrorCode, ex.Message, null);
            }
            catch (TimestampException ex)
            {
                PdfHelpers.WriteError(ex.ErrorCode, ex.Message, ex.Stage);
            }
            catch (Exception ex)
            {
                PdfHelpers.WriteError("SIGN_FAILED", ex.Message, null);
            }
        }

        /// <summary>
        /// Name, date text and logo path are required; width and height default to 350 by 100, and
        /// a null output path is passed to the service when none is given.
        /// </summary>
        private static void HandleGenerateImage(string[] args)
        {
            if (args.Length < 4)
            {
                PdfHelpers.WriteError("VALIDATION_INVALID_ARGS", "Korišćenje: signer --generate-image IME DATUM LOGO [ŠIRINA] [VISINA] [IZLAZ]", null);
                return;
            }

            try
            {
                string firstname = args[1];
                string datetime = args[2];
                string filepath = args[3];
                int width = args.Length > 4 ? ParseIntInvariant(args[4]) : 350;
                int height = args.Length > 5 ? ParseIntInvariant(args[5]) : 100;
                string? output = args.Length > 6 ? args[6] : null;

                // A missing logo is reported directly and returns without throwing, so it never
                // reaches the IMAGE_GENERATION_FAILED catch.
                if (!System.IO.File.Exists(filepath))
                {
                    PdfHelpers.WriteError("IMAGE_LOGO_NOT_FOUND", $"Logo fajl nije pronađen: {filepath}", null);
                    return;
                }

                string tempImage = ImageService.GenerateSignatureImage(firstname, datetime, filepath, width, height, output);
                // The variant is computed separately from the same width and height, so the
                // reported variant matches the dimensions passed to generation.
                string variant = ImageService.DetermineVariant(width, height);

                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new ImageGenerationResponse
                {
                    Success = true,
                    Path = tempImage,
                    Width = width,
                    Height = height,
                    Variant = variant
                }, AppJsonContext.Default.ImageGenerationResponse));
            }
            catch (Exception ex)
            {
                PdfHelpers.WriteError("IMAGE_GENERATION_FAILED", $"Greška pri generisanju slike: {ex.Message}", null);
            }
        }

        /// <summary>
        /// When no output path is given, the input path is passed as the output as well, e.g.
        /// "--re-timestamp a.pdf" passes a.pdf as both source and target.
        /// </summary>
        private static void HandleReTimestamp(string[] args)
        {
            if (args.Length < 2) 
            { 
                PdfHelpers.WriteError("VALIDATION_INVALID_ARGS", "Korišćenje: signer --re-timestamp ULAZ [IZLAZ]", null);
                return;
            }

            try
            {
                string inputFile = args[1];
                string outputFile = args.Length > 2 ? args[2] : inputFile;

                if (!System.IO.File.Exists(inputFile)) 
                { 
                    PdfHelpers.WriteError("SIGN_FILE_NOT_FOUND", $"PDF fajl nije pronađen: {inputFile}", null);
                    return;
                }

                string targetPath = SigningService.ReTimestamp(inputFile, outputFile);
                
                // TimestampDate is the local clock in UTC at the moment of reporting, taken after
                // the service returns, not a value read from the timestamp itself.
                var result = new ReTimestampResult 
                {
                    Path = targetPath, 
                    Success = true, 
                    Message = "Vremenski žig uspešno dodat.", 
                    TimestampDate = DateTime.UtcNow
                };
                
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(result, AppJsonContext.Default.ReTimestampResult));
            }
            catch (TimestampException ex) 
            { 
                PdfHelpers.WriteError(ex.ErrorCode, ex.Message, ex.Stage);
            }
            catch (SigningException ex) 
            { 
                PdfHelpers.WriteError(ex.ErrorCode, ex.Message, null); 
            }
            catch (Exception ex) 
            { 
                PdfHelpers.WriteError("TSA_UNREACHABLE", ex.Message, null);
            }
        }

        /// <summary>
        /// The JSON file must contain a plain array of path strings; an empty array or a JSON null
        /// is rejected before any file is processed.
        /// </summary>
        private static void HandleReTimestampBatch(string[] args)
        {
            if (args.Length < 2) 
            { 
                PdfHelpers.WriteError("VALIDATION_INVALID_ARGS", "Korišćenje: signer --re-timestamp-batch JSON-FAJL-SA-PUTANJAMA", null);
                return;
            }

            try
            {
                string jsonPath = args[1];

                if (!System.IO.File.Exists(jsonPath)) 
                {
                    PdfHelpers.WriteError("SIGN_FILE_NOT_FOUND", $"JSON fajl nije pronađen: {jsonPath}", null);
                    return;
                }

                string jsonContent = System.IO.File.ReadAllText(jsonPath);
                var paths = System.Text.Json.JsonSerializer.Deserialize(jsonContent, AppJsonContext.Default.ListString);
                
                if (paths == null || paths.Count == 0) 
                { 
                    PdfHelpers.WriteError("VALIDATION_INVALID_JSON", "JSON fajl je prazan ili neispravan. Očekuje se lista putanja.", null);
                    return;
                }

                // Per-file failures come back inside the result list, so one bad file does not
                // stop the others.
                var results = SigningService.ReTimestampBatch(paths);

                int successCount = 0;
                foreach (var item in results)
                {
                    if (item.Success) successCount++;
                    // Each result's date is overwritten here: successes get the current UTC time,
                    // failures get null.
                    item.TimestampDate = item.Success ? DateTime.UtcNow : null;
                }

                // Overall Success is true only when every item succeeded, e.g. 3 results with 2
                // successes give Success false and the message "2/3". As in the signing batch,
                // Output carries the result list as an embedded JSON string.
                Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(new ErrorResponse 
                {
                    Success = successCount == results.Count,
                    Message = $"Obnova žigova završena: {successCount}/{results.Count} uspešno.",
                    FilesCount = results.Count,
                    SignedFilesCount = successCount,
                    Output = System.Text.Json.JsonSerializer.Serialize(results, AppJsonContext.Default.ListReTimestampResult)
                }, AppJsonContext.Default.ErrorResponse));
            }
            catch (System.Text.Json.JsonException)
            {
                PdfHelpers.WriteError("VALIDATION_INVALID_JSON", "JSON fajl je prazan ili neispravan. Očekuje se lista putanja.", null);
            }
            catch (Exception ex) 
            { 
                PdfHelpers.WriteError("TSA_UNREACHABLE", ex.Message, null);
            }
        }

        /// <summary>
        /// Runs first in Main so the PDF library is licensed before any service touches it.
        /// </summary>
        private static void RegisterLicense()
        {
            Syncfusion.Licensing.SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");
        }

        /// <summary>
        /// Help is plain text rather than JSON, so it is the one output that is not
        /// machine-readable; the environment variables it lists are not read anywhere in this
        /// class.
        /// </summary>
        private static void ShowHelp()
        {
            Console.WriteLine("PDF Signer — Elektronsko potpisivanje dokumenata");
            Console.WriteLine("Usklađeno sa Zakonom o el. dokumentu (Sl. glasnik RS 94/2017) i eIDAS regulativom.");
            Console.WriteLine();
            Console.WriteLine("Komande:");
            Console.WriteLine("  --get-certificates                          Listaj sertifikate iz Windows store-a");
            Console.WriteLine("  --list-pdf-certificates PDF-FAJL            Listaj sertifikate iz potpisanog PDF-a");
            Console.WriteLine("  --list-pdf-details PDF-FAJL                 Detaljna analiza potpisa i žigova sa pozicijama");
            Console.WriteLine("  --sign-file THUMBPRINT ULAZ IZLAZ ...       Potpiši pojedinačni PDF fajl");
            Console.WriteLine("  --sign-files JSON-FAJL LOGO-PUTANJA         Batch potpisivanje iz JSON manifesta");
            Console.WriteLine("  --generate-image IME DATUM LOGO [Š] [V]     Generiši brendiranu sliku potpisa");
            Console.WriteLine("  --re-timestamp ULAZ [IZLAZ]                 Dodaj novi vremenski žig na potpisani PDF");
            Console.WriteLine("  --re-timestamp-batch JSON-FAJL              Batch obnova žigova iz JSON liste putanja");
            Console.WriteLine();
            Console.WriteLine("Varijable okruženja:");
            Console.WriteLine("  ESIGN_TSA_URL       URL TSA servera (obavezno)");
            Console.WriteLine("  ESIGN_TSA_USERNAME  Korisničko ime za TSA");
            Console.WriteLine("  ESIGN_TSA_PASSWORD  Lozinka za TSA");
            Console.WriteLine();
            Console.WriteLine("Struktura projekta:");
            Console.WriteLine("  Models/        — Modeli podataka (CertificateData, SignatureInfo, ...)");
            Console.WriteLine("  Services/      — Poslovna logika (Certificate, Signing, Validation, Image)");
            Console.WriteLine("  Exceptions/    — Prilagođeni izuzeci i kodovi grešaka");
            Console.WriteLine("  Serialization/ — JSON serijalizacija konfiguracija");
            Console.WriteLine("  Helpers/       — Pomoćne metode (pozicioniranje, formatiranje)");
        }
    }
}
