namespace PdfSigner.Exceptions;

/// <summary>
/// Greška vremenskog žiga sa error kodom i fazom (signature_timestamp, archive_timestamp).
/// </summary>
public class TimestampException : Exception
{
    public string ErrorCode { get; }

    public string Stage { get; }

    public TimestampException(string errorCode, string message, string stage) : base(message)
    {
        ErrorCode = errorCode;
        Stage = stage;
    }

    public TimestampException(string errorCode, string message, string stage, Exception inner) : base(message, inner)
    {
        ErrorCode = errorCode;
        Stage = stage;
    }
}
