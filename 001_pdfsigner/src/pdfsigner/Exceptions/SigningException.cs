/*
 * Exception that pairs a machine-readable ErrorCode with its message; one constructor also wraps
 * the exception that caused it.
 */
namespace PdfSigner.Exceptions;

/// <summary>
/// Greška potpisivanja sa error kodom.
/// </summary>
public class SigningException : Exception
{
    public string ErrorCode { get; }

    public SigningException(string errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }

    public SigningException(string errorCode, string message, Exception inner) : base(message, inner)
    {
        ErrorCode = errorCode;
    }
}
