/*
 * Carries a session access token and its optional expiry as event data; a null ExpiresAtUtc means
 * no expiry was supplied.
 */
namespace Ralrivo.Storage.Authentication;

public sealed class SessionAccessTokenEventArgs : EventArgs
{
    public SessionAccessTokenEventArgs(string accessToken, DateTimeOffset? expiresAtUtc)
    {
        AccessToken = accessToken;
        ExpiresAtUtc = expiresAtUtc;
    }

    public string AccessToken { get; }

    public DateTimeOffset? ExpiresAtUtc { get; }
}
