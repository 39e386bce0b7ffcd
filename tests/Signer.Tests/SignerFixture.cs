using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Dorriro.Tests;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Signer.Tests;

/// <summary>
/// What the signer's jobs need on this machine: its own certificates in the CurrentUser/My store
/// (removed after), the qualified one also a trusted root, the TSA stand-in on a free loopback port,
/// a logo and a two-page PDF.
/// </summary>
public sealed class SignerFixture : IDisposable
{
    public static readonly string Signer = ProgramRunner.Dll("001_pdfsigner", "signer");
    private readonly Process _tsa;
    /// <summary>
    /// Holds every certificate AddCertificate puts in the personal store, including any a test adds
    /// later, so Dispose can take each one out.
    /// </summary>
    private readonly List<X509Certificate2> _added = new();

    public SignerFixture()
    {
        Dir = ProgramRunner.TempDir();
        Plain = AddCertificate("Petar Petrović", qualified: false, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        Qualified = AddCertificate("Jovana Jović", qualified: true, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            root.Open(OpenFlags.ReadWrite);
            // Because this copy is loaded from RawData, it holds only the public certificate and
            // not the private key.
            root.Add(X509CertificateLoader.LoadCertificate(Qualified.RawData));
        }

        // Binding to port 0 lets the system choose a free port, and the listener is stopped at
        // once so the TSA process can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { ProgramRunner.Dll("stubs/TsaServer", "TsaServer"), port.ToString(), "tsa-user", "tsa-secret" })
            info.ArgumentList.Add(arg);
        _tsa = Process.Start(info)!;
        // Waits for the TSA's first line, which it prints only after its listener has started, so
        // later requests find the port open.
        _tsa.StandardOutput.ReadLine();
        // Given to the signer process as its environment; the user name and password must match
        // the two arguments passed to the TSA, whose Basic check answers 401 otherwise.
        Tsa = new Dictionary<string, string>
        {
            ["ESIGN_TSA_URL"] = $"http://127.0.0.1:{port}/",
            ["ESIGN_TSA_USERNAME"] = "tsa-user",
            ["ESIGN_TSA_PASSWORD"] = "tsa-secret"
        };

        Logo = Path.Combine(Dir, "logo.png");
        using (var bitmap = new System.Drawing.Bitmap(60, 30))
            bitmap.Save(Logo, System.Drawing.Imaging.ImageFormat.Png);
    }

    public string Dir { get; }
    public string Logo { get; }
    public X509Certificate2 Plain { get; }
    public X509Certificate2 Qualified { get; }
    public Dictionary<string, string> Tsa { get; }

    /// <summary>A new two-page PDF in the test folder.</summary>
    public string NewPdf(string name)
    {
        using var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        for (int i = 1; i <= 2; i++)
            builder.AddPage(PageSize.A4).AddText($"Strana {i}", 14, new UglyToad.PdfPig.Core.PdfPoint(72, 700), font);
        var path = Path.Combine(Dir, name);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    public X509Certificate2 AddCertificate(string name, bool qualified, DateTimeOffset from, DateTimeOffset to)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest($"CN={name}, O=Dorriro Test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, true));
        if (qualified)
        {
            // qcStatements with the ETSI QcCompliance statement: SEQUENCE { SEQUENCE { 0.4.0.1862.1.1 } }.
            request.CertificateExtensions.Add(new X509Extension("1.3.6.1.5.5.7.1.3",
                [0x30, 0x0A, 0x30, 0x08, 0x06, 0x06, 0x04, 0x00, 0x8E, 0x46, 0x01, 0x01], false));
        }
        using var created = request.CreateSelfSigned(from, to);
        // The round trip through a PFX with PersistKeySet gives a certificate whose private key is
        // persisted, so the copy in the store keeps a usable key after created and key are
        // disposed.
        var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx, ""), "",
            X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(certificate);
        _added.Add(certificate);
        return certificate;
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException when the process has already exited; catching it
        // lets the certificate cleanup still run.
        try { _tsa.Kill(); } catch (InvalidOperationException) { }
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        foreach (var certificate in _added) store.Remove(certificate);
        using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        root.Open(OpenFlags.ReadWrite);
        root.Remove(Qualified);
    }
}
