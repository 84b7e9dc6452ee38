/*
 * An expected failure that reaches the client as it is: its status code, its message code as the
 * Message, and optional data as the Value.
 */
using System.Net;

namespace ZALTEREL.Internal.Common.Exceptions;

public class AppException : Exception
{
    public AppException(HttpStatusCode statusCode, string? messageCode = null, object? data = null)
        : base(messageCode)
    {
        StatusCode = statusCode;
        Value = data;
    }

    public HttpStatusCode StatusCode { get; }

    public object? Value { get; }
}
