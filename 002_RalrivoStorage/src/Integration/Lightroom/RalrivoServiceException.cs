using System.Net;

namespace Ralrivo.Storage.Integration.Lightroom;

/// <summary>
/// A refusal from the Ralrivo service, carrying the problem-details code and title it answered
/// with; the message is meant for the user.
/// </summary>
public sealed class RalrivoServiceException(HttpStatusCode statusCode, string code, string title, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;

    public string Code { get; } = code;

    public string Title { get; } = title;
}
