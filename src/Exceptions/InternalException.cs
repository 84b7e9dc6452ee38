/*
 * An unexpected internal failure, such as a missing record or endpoint; it is logged and answered
 * as a server error.
 */
namespace ZALTEREL.Internal.Common.Exceptions;

public class InternalException : Exception
{
    public InternalException(string message) : base(message)
    {
    }
}
