using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Broker;
using Microsoft.Identity.Client.Extensions.Msal;
using Ralrivo.Storage.Authentication;

namespace Ralrivo.Authentication;

/// <summary>
/// Gets Entra External ID tokens with MSAL: through the Windows broker (WAM) on Windows and the
/// system browser elsewhere. The token cache is persisted by MsalCacheHelper (DPAPI on Windows,
/// the keychain on macOS, the keyring on Linux); where that store does not work, the cache stays
/// in memory rather than being written unprotected.
/// </summary>
internal sealed class MsalEntraTokenProvider : IEntraTokenProvider
{
    private readonly IPublicClientApplication _application;
    private readonly IReadOnlyList<string> _scopes;

    private MsalEntraTokenProvider(IPublicClientApplication application, IReadOnlyList<string> scopes)
    {
        _application = application;
        _scopes = scopes;
    }

    public static async Task<MsalEntraTokenProvider> CreateAsync(EntraExternalIdOptions options, CancellationToken cancellationToken)
    {
        if (options.Authority is null || options.ClientId is null)
            throw new InvalidOperationException("RALRIVO_ENTRA_AUTHORITY and RALRIVO_ENTRA_CLIENT_ID must name the Entra External ID application.");

        var builder = PublicClientApplicationBuilder.Create(options.ClientId)
            .WithAuthority(options.Authority)
            .WithRedirectUri("http://localhost");
        if (OperatingSystem.IsWindows())
            builder = builder.WithBroker(new BrokerOptions(BrokerOptions.OperatingSystems.Windows));
        var application = builder.Build();

        Directory.CreateDirectory(options.StorageDirectory);
        var storage = new StorageCreationPropertiesBuilder("msal-token-cache.bin3", options.StorageDirectory)
            .WithMacKeyChain("com.ralrivo.msal", "token-cache")
            .WithLinuxKeyring(
                "com.ralrivo.msal.tokencache",
                MsalCacheHelper.LinuxKeyRingDefaultCollection,
                "Ralrivo token cache",
                new KeyValuePair<string, string>("Version", "1"),
                new KeyValuePair<string, string>("Product", "Ralrivo"))
            .Build();
        try
        {
            var cache = await MsalCacheHelper.CreateAsync(storage).ConfigureAwait(false);
            cache.VerifyPersistence();
            cache.RegisterCache(application.UserTokenCache);
        }
        catch (MsalCachePersistenceException)
        {
            // No working protected store: tokens live only as long as the program.
        }

        cancellationToken.ThrowIfCancellationRequested();
        return new MsalEntraTokenProvider(application, options.Scopes);
    }

    /// <summary>
    /// Null when MSAL no longer knows the account or needs the user again.
    /// </summary>
    public async Task<EntraAccessToken?> GetSilentAsync(string accountId, CancellationToken cancellationToken)
    {
        var account = await _application.GetAccountAsync(accountId).ConfigureAwait(false);
        if (account is null)
            return null;
        try
        {
            return ToToken(await _application.AcquireTokenSilent(_scopes, account).ExecuteAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (MsalUiRequiredException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sign-up sends prompt=create, which opens the External ID sign-up experience. Null means
    /// the user closed the prompt.
    /// </summary>
    public async Task<EntraAccessToken?> GetInteractiveAsync(EntraAuthenticationIntent intent, CancellationToken cancellationToken)
    {
        // The broker parents its prompt on the program's current window.
        var parent = await Dispatcher.UIThread.InvokeAsync(() =>
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero);
        var request = _application.AcquireTokenInteractive(_scopes)
            .WithPrompt(intent == EntraAuthenticationIntent.SignUp ? Prompt.Create : Prompt.SelectAccount);
        if (parent != IntPtr.Zero)
            request = request.WithParentActivityOrWindow(parent);
        try
        {
            return ToToken(await request.ExecuteAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (MsalClientException exception) when (exception.ErrorCode == MsalError.AuthenticationCanceledError)
        {
            return null;
        }
    }

    public async Task ClearAsync(CancellationToken cancellationToken)
    {
        foreach (var account in await _application.GetAccountsAsync().ConfigureAwait(false))
        {
            cancellationToken.ThrowIfCancellationRequested();
            await _application.RemoveAsync(account).ConfigureAwait(false);
        }
    }

    private static EntraAccessToken ToToken(AuthenticationResult result) =>
        new(result.AccessToken, result.ExpiresOn, result.Account.HomeAccountId.Identifier, result.Account.Username, result.TenantId ?? string.Empty);
}
