namespace Ralrivo.Storage.Authentication;

/// <summary>
/// An Entra access token together with the account it was issued to. AccountId is the identifier
/// a later silent request names the account by.
/// </summary>
public sealed record EntraAccessToken(
    string AccessToken,
    DateTimeOffset ExpiresOn,
    string AccountId,
    string Username,
    string TenantId);
