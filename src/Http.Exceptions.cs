using System;

namespace Shared.Http.Exceptions
{
    /// <summary>
    /// A failed HTTP status; Body is the response body as the server sent it.
    /// </summary>
    public class HttpException(string message, string? body) : Exception(message)
    {
        public string? Body { get; } = body;
    }

    public class HttpNotFoundException(string message, string? body) : HttpException(message, body);

    public class HttpNotAllowedException(string message, string? body) : HttpException(message, body);

    public class HttpNotAcceptableException(string message, string? body) : HttpException(message, body);
}
