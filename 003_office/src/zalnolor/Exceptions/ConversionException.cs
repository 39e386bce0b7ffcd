/*
 * Carries a machine-readable error code alongside the message, with an optional inner exception
 * kept as the cause of a failed conversion.
 */
namespace ZalnoLor.Exceptions;

/// <summary>
/// Domenska greska konverzije sa error kodom.
/// </summary>
public class ConversionException : Exception
{
    public string ErrorCode { get; }

    public ConversionException(string errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }

    public ConversionException(string errorCode, string message, Exception inner) : base(message, inner)
    {
        ErrorCode = errorCode;
    }
}
