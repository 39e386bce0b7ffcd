/*
 * Exception that carries a machine-readable ErrorCode alongside its message; the two constructors
 * differ only in whether they keep an inner exception.
 */
namespace PdfSigner.Exceptions;

/// <summary>
/// Greška sertifikata sa error kodom.
/// </summary>
public class CertificateException : Exception
{
    public string ErrorCode { get; }

    public CertificateException(string errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }

    public CertificateException(string errorCode, string message, Exception inner) : base(message, inner)
    {
        ErrorCode = errorCode;
    }
}
