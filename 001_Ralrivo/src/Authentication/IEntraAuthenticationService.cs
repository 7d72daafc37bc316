using Ralrivo.Storage.Authentication;

namespace Ralrivo.Authentication;

/// <summary>
/// Provides Windows Account Manager/MSAL authentication for managed-account features.
/// </summary>
public interface IEntraAuthenticationService
{
    /// <summary>
    /// Raised when a monitored token can no longer be acquired without re-authentication.
    /// </summary>
    event EventHandler<SessionInvalidatedEventArgs>? SessionInvalidated;

    /// <summary>
    /// Starts background token monitoring after a session has been restored or established.
    /// </summary>
    void StartSessionMonitoring();

    /// <summary>
    /// Stops background token monitoring, including cancelling any in-flight refresh acquisition.
    /// </summary>
    Task StopSessionMonitoringAsync();

    /// <summary>
    /// Returns the current monitored access token, or <see langword="null"/> when no session is active.
    /// </summary>
    string? GetSessionAccessToken();

    /// <summary>
    /// Attempts to restore a cached session using only a silent WAM/MSAL operation.
    /// </summary>
    /// <param name="cancellationToken">Token used to cancel the operation.</param>
    /// <returns>The restored account, or <see langword="null"/> when there is no valid cached session.</returns>
    Task<AuthenticatedAccount?> TryRestoreSessionAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts interactive Entra authentication through Windows Account Manager.
    /// </summary>
    /// <param name="intent">Whether the caller is offering sign-in or sign-up.</param>
    /// <param name="cancellationToken">Token used to cancel the operation.</param>
    /// <returns>The final authentication outcome.</returns>
    Task<AuthenticationAttempt> AuthenticateAsync(
        EntraAuthenticationIntent intent,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears cached Entra MSAL tokens for the active application.
    /// </summary>
    /// <param name="cancellationToken">Token used to cancel the operation.</param>
    Task SignOutAsync(CancellationToken cancellationToken = default);
}
