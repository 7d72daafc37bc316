/*
 * Runs sign-in end to end against a service fixture shared by the class: App's private
 * ShowLoginWindow is invoked through reflection to put a LoginWindow into a desktop lifetime owned
 * by the test, and the real authentication service talks to the fixture over HTTP. Host records
 * every window opened so the token prompt window can be found and clicked. Tests then check which
 * window is the lifetime's MainWindow, the view-model texts, and what the service answers with the
 * session token. Two tests skip the window handover and build the authentication service with
 * SignedInEntra, a provider that returns tokens without a prompt.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Ralrivo.Authentication;
using Ralrivo.Services;
using Ralrivo.Storage.Authentication;
using Ralrivo.ViewModels;
using Ralrivo.Views;

namespace Ralrivo.Tests.Ui;

/// <summary>
/// The sign-in jobs through App's own window handover (its ShowLoginWindow), the real LoginWindow,
/// LoginWindowViewModel and EntraExternalIdAuthenticationService, the Entra stand-in (its e-mail
/// window) and the Ralrivo service stand-in. Each test signs in with its own e-mail.
/// </summary>
public sealed class SignInTests(RalrivoServiceFixture service) : IClassFixture<RalrivoServiceFixture>
{
    [AvaloniaFact]
    public async Task Signing_in_through_the_stand_ins_opens_the_main_window_for_the_account()
    {
        using var host = new Host(service);
        await host.SignInAsync("sign-in@example.com");

        var main = Assert.IsType<MainWindow>(host.Desktop.MainWindow);
        Assert.Equal("sign-in@example.com", Assert.IsType<MainWindowViewModel>(main.DataContext).AccountDisplayName);
        // The OK answer shows the session token the client holds is the one the service accepted.
        Assert.Equal(HttpStatusCode.OK, await host.StatusWithAsync(host.Authentication.GetSessionAccessToken()));
    }

    [AvaloniaFact]
    public async Task Cancelling_the_sign_in_prompt_stays_on_the_sign_in_window()
    {
        using var host = new Host(service);
        // Uses the e-mail prompt only to cancel it, so no account is signed in and no session
        // exists afterwards.
        host.Click(host.Login, host.Login.FindControl<Button>("SignInButton")!);
        var prompt = await host.PromptAsync();
        host.Click(prompt, Named<Button>(prompt, "StandInCancel"));
        await Until(() => !host.LoginViewModel.IsBusy);

        // Same instance: cancelling keeps the original login window as MainWindow rather than
        // opening a new one.
        Assert.Same(host.Login, host.Desktop.MainWindow);
        Assert.Equal(host.Localization.Get("LoginCancelled"), host.LoginViewModel.StatusText);
        Assert.False(host.LoginViewModel.HasError);
        Assert.Null(host.Authentication.GetSessionAccessToken());
    }

    [AvaloniaFact]
    public async Task Signing_out_ends_the_session_at_the_service_and_returns_to_the_sign_in_window()
    {
        using var host = new Host(service);
        await host.SignInAsync("sign-out@example.com");
        // Kept before signing out, so the service can be asked about this session after the client
        // has dropped it.
        var session = host.Authentication.GetSessionAccessToken();

        var main = (MainWindow)host.Desktop.MainWindow!;
        // The button sits on the dashboard, which a first start (no saved folders) does not show yet.
        await ((MainWindowViewModel)main.DataContext!).SignOutCommand.ExecuteAsync(null);
        await Until(() => host.Desktop.MainWindow is LoginWindow { IsVisible: true });

        Assert.False(main.IsVisible);
        Assert.Null(host.Authentication.GetSessionAccessToken());
        // The old token now gets 401, so signing out ended the session at the service, not only on
        // the client.
        Assert.Equal(HttpStatusCode.Unauthorized, await host.StatusWithAsync(session));
    }

    [AvaloniaFact]
    public async Task A_second_sign_in_of_the_account_returns_the_first_to_the_sign_in_window_with_the_reason()
    {
        // A 100 ms heartbeat lets the session monitor notice the replaced session within the Until
        // timeout.
        using var host = new Host(service, heartbeat: TimeSpan.FromMilliseconds(100));
        await host.SignInAsync("replaced@example.com");

        // Starting a session for the same e-mail at the service replaces the one this host holds.
        await service.StartSessionAsync("replaced@example.com");
        await Until(() => host.Desktop.MainWindow is LoginWindow { IsVisible: true });

        var login = (LoginWindow)host.Desktop.MainWindow!;
        Assert.Equal(host.Localization.Get("AuthSessionReplaced"), Assert.IsType<LoginWindowViewModel>(login.DataContext).ErrorText);
        Assert.True(login.FindControl<TextBlock>("ErrorTextBlock")!.IsEffectivelyVisible);
        Assert.Null(host.Authentication.GetSessionAccessToken());
    }

    [AvaloniaFact]
    public async Task On_start_the_last_account_is_restored_without_a_prompt()
    {
        using var temp = new TempFolder();
        // Both authentication services below share this storage folder, which is what lets the
        // second find the account the first signed in.
        var options = new EntraExternalIdOptions(null, null, [], service.BaseAddress) { StorageDirectory = temp.Path };
        var entra = new SignedInEntra("restored@example.com");
        var first = new EntraExternalIdAuthenticationService(options, entra, new HttpClient());
        // This is the one interactive sign-in; InteractiveCalls must still be 1 at the end.
        Assert.True((await first.AuthenticateAsync(EntraAuthenticationIntent.SignIn)).IsSuccess);
        // From here on only a silent token may be asked for.

        AuthenticatedAccount? handedOver = null;
        var localization = new LocalizationService();
        var viewModel = new LoginWindowViewModel(
            _ => Task.FromResult<IEntraAuthenticationService>(new EntraExternalIdAuthenticationService(options, entra, new HttpClient())),
            localization,
            (_, account) => handedOver = account);
        var window = new LoginWindow { DataContext = viewModel };
        window.Show();
        // Also stops on an error, so a failed restore ends the wait and fails at the assertions
        // instead of timing out.
        await Until(() => handedOver is not null || viewModel.HasError);
        window.Close();

        Assert.Equal("restored@example.com", handedOver?.Username);
        Assert.Equal(1, entra.InteractiveCalls);
    }

    [AvaloniaFact]
    public async Task A_token_the_service_refuses_shows_the_reason_and_its_code()
    {
        using var temp = new TempFolder();
        var localization = new LocalizationService();
        localization.SetLanguage("en-US");
        var authentication = new EntraExternalIdAuthenticationService(
            new EntraExternalIdOptions(null, null, [], service.BaseAddress) { StorageDirectory = temp.Path },
            new SignedInEntra("expired@example.com", TimeSpan.FromHours(-1)),
            new HttpClient());
        var viewModel = new LoginWindowViewModel(authentication, localization, (_, _) => { }, RequiresRemoteInitialisation: false);

        await viewModel.SignInCommand.ExecuteAsync(null);

        // The expected text is built from the same localized format, so the test checks the parts
        // (reason, 401, code) rather than the wording.
        Assert.Equal(localization.Format("AuthSessionFailureDetails", localization.Get("AuthSessionExpired"), 401, "ENTRA_REAUTHENTICATION_REQUIRED"), viewModel.ErrorText);
        Assert.Null(authentication.GetSessionAccessToken());
    }

    /// <summary>
    /// The stand-in builds its window in code, without a name scope.
    /// </summary>
    private static T Named<T>(Window window, string name) where T : Control =>
        window.GetLogicalDescendants().OfType<T>().Single(control => control.Name == name);

    /// <summary>
    /// Tests run on the headless UI thread, so each poll drains the dispatcher with RunJobs before
    /// waiting 10 ms; after 20 seconds the wait fails with a timeout.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(20)) throw new TimeoutException("The windows never reached the expected state.");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
    }

    /// <summary>
    /// An Entra that has the account signed in already: every request gets the stand-in token
    /// format for the e-mail, valid for the given time.
    /// </summary>
    private sealed class SignedInEntra(string email, TimeSpan? lifetime = null) : IEntraTokenProvider
    {
        /// <summary>
        /// Counts prompts, so a test can show that a restore asked only for a silent token.
        /// </summary>
        public int InteractiveCalls { get; private set; }

        public Task<EntraAccessToken?> GetSilentAsync(string accountId, CancellationToken cancellationToken) =>
            Task.FromResult<EntraAccessToken?>(accountId == email ? Token() : null);

        public Task<EntraAccessToken?> GetInteractiveAsync(EntraAuthenticationIntent intent, CancellationToken cancellationToken)
        {
            InteractiveCalls++;
            return Task.FromResult<EntraAccessToken?>(Token());
        }

        public Task ClearAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        private EntraAccessToken Token() =>
            new(RalrivoServiceFixture.EntraToken(email, lifetime), DateTimeOffset.UtcNow.AddHours(1), email, email, "stub-tenant");
    }

    /// <summary>
    /// The sign-in window App opens for an existing service (the Entra stand-in in front, the
    /// service stand-in behind), in a desktop lifetime of its own: the headless application has
    /// none and cannot be given one.
    /// </summary>
    private sealed class Host : IDisposable
    {
        private readonly TempFolder _temp = new();
        private readonly List<Window> _windows = [];
        private readonly IDisposable _windowTracking;

        public Host(RalrivoServiceFixture service, TimeSpan? heartbeat = null)
        {
            Service = service;
            // A lifetime that was never started does not track windows, so the host does.
            _windowTracking = Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (sender, _) => _windows.Add((Window)sender!));
            Localization.SetLanguage("en-US");
            Authentication = new EntraExternalIdAuthenticationService(
                new EntraExternalIdOptions(null, null, [], service.BaseAddress) { StorageDirectory = _temp.Path },
                new StandInEntraTokenProvider(_temp.Path),
                new HttpClient(),
                heartbeat);
            // ShowLoginWindow is non-public, so it is found by reflection and invoked on the
            // running App with the host's lifetime, localization and authentication; the last two
            // arguments are null.
            typeof(App).GetMethod("ShowLoginWindow", BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(Application.Current, [Desktop, Localization, Authentication, null, null]);
            // The method leaves the login window as the lifetime's MainWindow, where the host
            // picks it up and shows it.
            Login = (LoginWindow)Desktop.MainWindow!;
            Login.Show();
        }

        public RalrivoServiceFixture Service { get; }
        /// <summary>
        /// With explicit shutdown, closing the login window during the handover does not end the
        /// lifetime.
        /// </summary>
        public ClassicDesktopStyleApplicationLifetime Desktop { get; } = new() { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        public LocalizationService Localization { get; } = new();
        public EntraExternalIdAuthenticationService Authentication { get; }
        public LoginWindow Login { get; }
        public LoginWindowViewModel LoginViewModel => (LoginWindowViewModel)Login.DataContext!;

        /// <summary>
        /// Sign in, type the e-mail into the stand-in's window, confirm, and wait for the main window.
        /// </summary>
        public async Task SignInAsync(string email)
        {
            Click(Login, Login.FindControl<Button>("SignInButton")!);
            var prompt = await PromptAsync();
            // The prompt window has no name scope, so its controls are reached through Named.
            Named<TextBox>(prompt, "StandInEmail").Text = email;
            Click(prompt, Named<Button>(prompt, "StandInOk"));
            // Done once the main window is the lifetime's MainWindow and visible.
            await Until(() => Desktop.MainWindow is MainWindow { IsVisible: true });
        }

        public async Task<Window> PromptAsync()
        {
            await Until(() => _windows.Any(IsPrompt));
            // Single throws if two prompt windows are open at once.
            return _windows.Single(IsPrompt);

            // A prompt is recognised by a visible window holding the StandInEmail text box.
            static bool IsPrompt(Window window) => window.IsVisible && window.GetLogicalDescendants().OfType<TextBox>().Any(box => box.Name == "StandInEmail");
        }

        /// <summary>
        /// What the service answers a request made with the session token.
        /// </summary>
        public async Task<HttpStatusCode> StatusWithAsync(string? sessionToken)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "lightroom/access");
            // A null token still sends a Bearer header, only without a credential.
            request.Headers.Authorization = new("Bearer", sessionToken);
            using var response = await Service.Http.SendAsync(request);
            return response.StatusCode;
        }

        public void Click(Window window, Control control)
        {
            window.UpdateLayout();
            // Unlike the main-window host, this click does not scroll the control into view first.
            var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }

        public void Dispose()
        {
            // Tracking stops first, so closing windows below cannot change the list being
            // iterated.
            _windowTracking.Dispose();
            foreach (var window in _windows)
                window.Close();
            // Stopping monitoring synchronously ends any heartbeat before the lifetime and temp
            // folder are disposed.
            Authentication.StopSessionMonitoringAsync().GetAwaiter().GetResult();
            Desktop.Dispose();
            _temp.Dispose();
        }
    }
}
