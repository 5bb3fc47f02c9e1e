using System.Net;

namespace ZaltaVex.Sync;

/// <summary>A sync failure worded for the technician, with the computer's HTTP status when it answered.</summary>
public sealed class SyncException : Exception
{
    public HttpStatusCode? StatusCode { get; }

    public SyncException(string message, HttpStatusCode? statusCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }
}
