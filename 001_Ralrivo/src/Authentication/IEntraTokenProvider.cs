/*
 * Hides how Entra access tokens are obtained: silently for a known account id, interactively for a
 * sign-in or sign-up intent, and cleared from cache.
 */
using Ralrivo.Storage.Authentication;

namespace Ralrivo.Authentication;

internal interface IEntraTokenProvider
{
    Task<EntraAccessToken?> GetSilentAsync(
        string accountId,
        CancellationToken cancellationToken);

    Task<EntraAccessToken?> GetInteractiveAsync(
        EntraAuthenticationIntent intent,
        CancellationToken cancellationToken);

    Task ClearAsync(CancellationToken cancellationToken);
}
