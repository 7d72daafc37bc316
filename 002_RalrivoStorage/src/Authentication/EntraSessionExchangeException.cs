using System.Net;

namespace Ralrivo.Storage.Authentication;

/// <summary>
/// The Ralrivo service refused to exchange an Entra token for a session, or to keep a session.
/// The problem details carry the service's code; a reply without one leaves Code null.
/// </summary>
public sealed class EntraSessionExchangeException : Exception
{
    public EntraSessionExchangeException(HttpStatusCode responseStatusCode, SessionProblemDetails problemDetails)
        : base($"The Ralrivo service refused the session ({(int)responseStatusCode} {problemDetails.Code ?? "no code"}).")
    {
        ResponseStatusCode = responseStatusCode;
        ProblemDetails = problemDetails;
    }

    public HttpStatusCode ResponseStatusCode { get; }

    public SessionProblemDetails ProblemDetails { get; }
}

/// <summary>
/// The problem-details JSON the Ralrivo service answers errors with.
/// </summary>
public sealed record SessionProblemDetails(string? Code, string? Title, int? Status);
