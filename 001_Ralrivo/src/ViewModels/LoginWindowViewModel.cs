using CommunityToolkit.Mvvm.Input;
using Ralrivo.Authentication;
using Ralrivo.Services;
using Ralrivo.Storage.Authentication;

namespace Ralrivo.ViewModels;

/// <summary>
/// The sign-in window: on start it creates the authentication service and tries to restore the
/// last session; otherwise the user signs in or signs up, and an attempt in progress can be
/// cancelled. A signed-in account is handed to signedIn, which opens the main window.
/// </summary>
public sealed class LoginWindowViewModel : ViewModelBase
{
    private readonly Func<CancellationToken, Task<IEntraAuthenticationService>>? _authenticationFactory;
    private readonly ILocalizationService _localization;
    private readonly Action<IEntraAuthenticationService, AuthenticatedAccount> _signedIn;
    private readonly bool _requiresRemoteInitialisation;
    private readonly AsyncRelayCommand _signInCommand;
    private readonly AsyncRelayCommand _signUpCommand;
    private readonly RelayCommand _cancelCommand;
    private IEntraAuthenticationService? _authentication;
    private CancellationTokenSource? _operation;
    private bool _started;
    private bool _isBusy;
    private bool _isSignedIn;
    private string _statusText = string.Empty;
    private string _errorText = string.Empty;

    /// <summary>
    /// First start: the service is created by the factory, then a remembered session is tried.
    /// </summary>
    public LoginWindowViewModel(
        Func<CancellationToken, Task<IEntraAuthenticationService>> authenticationFactory,
        ILocalizationService localization,
        Action<IEntraAuthenticationService, AuthenticatedAccount> signedIn)
        : this(localization, signedIn, requiresRemoteInitialisation: true)
    {
        _authenticationFactory = authenticationFactory;
    }

    /// <summary>
    /// After sign-out or an ended session the existing service is reused. Without remote
    /// initialisation nothing is restored, so an ended session is not silently resumed.
    /// </summary>
    public LoginWindowViewModel(
        IEntraAuthenticationService authentication,
        ILocalizationService localization,
        Action<IEntraAuthenticationService, AuthenticatedAccount> signedIn,
        bool RequiresRemoteInitialisation)
        : this(localization, signedIn, RequiresRemoteInitialisation)
    {
        _authentication = authentication;
    }

    private LoginWindowViewModel(
        ILocalizationService localization,
        Action<IEntraAuthenticationService, AuthenticatedAccount> signedIn,
        bool requiresRemoteInitialisation)
    {
        _localization = localization;
        _signedIn = signedIn;
        _requiresRemoteInitialisation = requiresRemoteInitialisation;
        _signInCommand = new AsyncRelayCommand(() => AuthenticateAsync(EntraAuthenticationIntent.SignIn), CanAuthenticate);
        _signUpCommand = new AsyncRelayCommand(() => AuthenticateAsync(EntraAuthenticationIntent.SignUp), CanAuthenticate);
        _cancelCommand = new RelayCommand(Cancel, () => IsBusy);
    }

    public IAsyncRelayCommand SignInCommand => _signInCommand;

    public IAsyncRelayCommand SignUpCommand => _signUpCommand;

    public IRelayCommand CancelCommand => _cancelCommand;

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (!SetProperty(ref _isBusy, value)) return;
            _signInCommand.NotifyCanExecuteChanged();
            _signUpCommand.NotifyCanExecuteChanged();
            _cancelCommand.NotifyCanExecuteChanged();
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set
        {
            if (SetProperty(ref _statusText, value))
                OnPropertyChanged(nameof(HasStatus));
        }
    }

    public bool HasStatus => StatusText.Length > 0;

    public string ErrorText
    {
        get => _errorText;
        private set
        {
            if (SetProperty(ref _errorText, value))
                OnPropertyChanged(nameof(HasError));
        }
    }

    public bool HasError => ErrorText.Length > 0;

    /// <summary>
    /// Shows a message that came from elsewhere, e.g. why the last session ended.
    /// </summary>
    public void ShowExternalError(string message) => ErrorText = message;

    /// <summary>
    /// Runs once, when the window opens. With remote initialisation it creates the service and
    /// hands over a restored session; a failure leaves sign-in available.
    /// </summary>
    public async Task StartAsync()
    {
        if (_started || !_requiresRemoteInitialisation)
            return;
        _started = true;
        await RunAsync("LoginStatusStarting", async cancellationToken =>
        {
            var authentication = await GetAuthenticationAsync(cancellationToken);
            var account = await authentication.TryRestoreSessionAsync(cancellationToken);
            return account is null ? null : HandOver(authentication, account);
        });
    }

    private bool CanAuthenticate() => !IsBusy && !_isSignedIn;

    private Task AuthenticateAsync(EntraAuthenticationIntent intent) =>
        RunAsync(intent == EntraAuthenticationIntent.SignUp ? "LoginStatusSigningUp" : "LoginStatusSigningIn", async cancellationToken =>
        {
            var authentication = await GetAuthenticationAsync(cancellationToken);
            var attempt = await authentication.AuthenticateAsync(intent, cancellationToken);
            if (attempt.IsSuccess)
                return HandOver(authentication, attempt.Account!);
            return attempt.Status == AuthenticationAttemptStatus.UserCancelled ? _localization.Get("LoginCancelled") : null;
        });

    /// <summary>
    /// A service the factory failed to create is created again on the next attempt.
    /// </summary>
    private async Task<IEntraAuthenticationService> GetAuthenticationAsync(CancellationToken cancellationToken) =>
        _authentication ??= await _authenticationFactory!(cancellationToken);

    private string HandOver(IEntraAuthenticationService authentication, AuthenticatedAccount account)
    {
        _isSignedIn = true;
        _signedIn(authentication, account);
        return _localization.Get("LoginStatusSignedIn");
    }

    /// <summary>
    /// The operation's result is the status shown afterwards (null shows none). Cancelling is not
    /// an error: the window simply becomes ready again.
    /// </summary>
    private async Task RunAsync(string statusKey, Func<CancellationToken, Task<string?>> operation)
    {
        using var cancellation = new CancellationTokenSource();
        _operation = cancellation;
        IsBusy = true;
        ErrorText = string.Empty;
        StatusText = _localization.Get(statusKey);
        try
        {
            StatusText = await operation(cancellation.Token) ?? string.Empty;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            StatusText = string.Empty;
        }
        catch (EntraSessionExchangeException exception)
        {
            StatusText = string.Empty;
            ErrorText = AuthenticationMessages.ForSessionFailure(_localization, exception);
        }
        catch (Exception exception)
        {
            StatusText = string.Empty;
            ErrorText = _localization.Format("LoginFailed", exception.Message);
        }
        finally
        {
            _operation = null;
            IsBusy = false;
        }
    }

    private void Cancel() => _operation?.Cancel();
}
