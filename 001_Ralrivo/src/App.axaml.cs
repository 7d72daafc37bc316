using System;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Ralrivo.Authentication;
using Ralrivo.Services;
using Ralrivo.Storage.Authentication;
using Ralrivo.Storage.Integration.Lightroom;
using Ralrivo.Storage.Services;
using Ralrivo.ViewModels;
using Ralrivo.Views;
#if RALRIVO_STAND_INS
using StorageDeviceDetector = Ralrivo.Stubs.Devices.StandInStorageDeviceDetector;
#endif

namespace Ralrivo;

public partial class App : Application
{
    private string? _pendingCheckoutPlan;
    private IRalrivoCloudCatalogService? _activeCatalogs;
    private bool _openingCheckout;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Launch arguments arrive before anyone is signed in, so a checkout link is only
            // queued here and opens once a main window exists.
            foreach (var arg in desktop.Args ?? Array.Empty<string>())
                QueueCheckout(arg);

            if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatable)
                activatable.Activated += (_, args) =>
                {
                    if (args is ProtocolActivatedEventArgs protocol)
                        Dispatcher.UIThread.Post(() =>
                        {
                            QueueCheckout(protocol.Uri.ToString());
                            _ = OpenPendingCheckoutAsync(desktop);
                        });
                };

            // Avoid the duplicate validation stack: CommunityToolkit fields plus Avalonia's
            // DataAnnotations binding plugin. Retain the framework's invalid-data-type guard.
            DisableAvaloniaDataAnnotationValidation();

            var localization = new LocalizationService();
            localization.SetLanguage("en-US");
            ShowLoginWindow(desktop, localization);
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void DisableAvaloniaDataAnnotationValidation()
    {
        // ToArray snapshots the matches so the collection is not changed while it is being
        // enumerated.
        foreach (var plugin in BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray())
            BindingPlugins.DataValidators.Remove(plugin);
    }

    private void ShowLoginWindow(
        IClassicDesktopStyleApplicationLifetime desktop,
        LocalizationService localization,
        IEntraAuthenticationService? existingAuthentication = null,
        Avalonia.Controls.Window? windowToReplace = null,
        string? externalError = null)
    {
        var loginWindow = new LoginWindow();
        var viewModel = existingAuthentication is null
            ? new LoginWindowViewModel(
                async cancellationToken =>
                {
                    // Settings load first so the saved language applies before any authentication
                    // message is shown.
                    var settings = await new JsonAppSettingsService().LoadAsync(cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    localization.SetLanguage(settings.LanguageCode);
                    return await EntraExternalIdAuthenticationService.CreateAsync(EntraExternalIdOptions.FromEnvironment(), cancellationToken);
                },
                localization,
                (authentication, account) => ShowMainWindow(desktop, localization, loginWindow, authentication, account))
            : new LoginWindowViewModel(
                existingAuthentication,
                localization,
                (authentication, account) => ShowMainWindow(desktop, localization, loginWindow, authentication, account),
                RequiresRemoteInitialisation: false);
        if (!string.IsNullOrWhiteSpace(externalError))
            viewModel.ShowExternalError(externalError);
        loginWindow.DataContext = viewModel;
        desktop.MainWindow = loginWindow;
        // On first start the lifetime shows MainWindow itself. When replacing a window, the new
        // one is shown before the old one closes, so a window stays open throughout.
        if (windowToReplace is not null)
        {
            loginWindow.Show();
            windowToReplace.Close();
        }
    }

    private void ShowMainWindow(IClassicDesktopStyleApplicationLifetime desktop, LocalizationService localization, LoginWindow loginWindow, IEntraAuthenticationService authentication, AuthenticatedAccount account)
    {
        // A completion whose sign-in window is no longer the main window is stale and is ignored.
        if (!ReferenceEquals(desktop.MainWindow, loginWindow))
            return;

        var mainWindow = new MainWindow();
        var cloudCatalogs = new DeferredRalrivoCloudCatalogService(authentication.GetSessionAccessToken);
        // OpenPendingCheckoutAsync uses this service. It is cleared when the window closes or the
        // session is invalidated, so checkout never runs without a live session.
        _activeCatalogs = cloudCatalogs;
        var lightroomPreview = new LightroomPreviewService(cloudCatalogs);
        var viewModel = new MainWindowViewModel(
            new StorageDeviceDetector(),
            new SmartImportService(new MediaMetadataReader(), lightroomPreview, cloudCatalogs: cloudCatalogs),
            new BackupVerificationService(),
            new WorkspaceAccessValidator(),
            new JsonAppSettingsService(),
            new AvaloniaFolderPickerService(mainWindow),
            new FolderLauncherService(),
            localization,
            authentication,
            account,
            new Storage.Integration.HootHootLauncher(),
            () => ShowLoginWindow(desktop, localization, authentication, mainWindow),
            lightroomPreview,
            cloudCatalogs: cloudCatalogs);
        mainWindow.DataContext = viewModel;
        authentication.SessionInvalidated += OnSessionInvalidated;
        mainWindow.Closed += async (_, _) =>
        {
            authentication.SessionInvalidated -= OnSessionInvalidated;
            // Clear only if no newer main window has installed its own service.
            if (ReferenceEquals(_activeCatalogs, cloudCatalogs))
                _activeCatalogs = null;
            viewModel.CancelActiveOperations();
            await authentication.StopSessionMonitoringAsync();
        };

        void OnSessionInvalidated(object? sender, SessionInvalidatedEventArgs args) =>
            Dispatcher.UIThread.Post(() =>
            {
                // Ignore invalidations that reach a window that has already been replaced.
                if (!ReferenceEquals(desktop.MainWindow, mainWindow))
                    return;
                _activeCatalogs = null;
                mainWindow.IsEnabled = false;
                viewModel.CancelActiveOperations();
                ShowLoginWindow(desktop, localization, authentication, mainWindow, AuthenticationMessages.ForSessionCode(localization, args.Code));
            });
        // MainWindow must point at the new window before the sign-in window closes, to match the
        // checks in ShowMainWindow and OpenPendingCheckoutAsync.
        desktop.MainWindow = mainWindow;
        mainWindow.Show();
        loginWindow.Close();
        authentication.StartSessionMonitoring();
        // This opens any link queued at launch or while signed out.
        _ = OpenPendingCheckoutAsync(desktop);
    }

    private void QueueCheckout(string value)
    {
        // Values that are not checkout links are ignored, and a later valid link replaces an
        // earlier unopened one.
        if (LightroomCheckoutLink.TryGetPlan(value, out var plan))
            _pendingCheckoutPlan = plan;
    }

    private async Task OpenPendingCheckoutAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Only one checkout runs at a time, and it needs a queued plan, a live session and the
        // main workspace.
        if (_openingCheckout || _pendingCheckoutPlan is null || _activeCatalogs is null || desktop.MainWindow is not MainWindow window)
            return;

        // The plan is taken before awaiting, so a link that arrives meanwhile is kept and handled
        // in finally.
        var plan = _pendingCheckoutPlan;
        _pendingCheckoutPlan = null;
        _openingCheckout = true;
        try
        {
            var location = await _activeCatalogs.CheckoutAsync(plan, CancellationToken.None);
            // UseShellExecute lets the operating system open the URL in the default browser, since
            // .NET defaults it to false.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(location.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            // The error appears both in the Lightroom panel and in a modal dialog.
            if (window.DataContext is MainWindowViewModel viewModel)
                viewModel.Lightroom.ShowBillingError(exception.Message);
            var dialog = new Window
            {
                Title = "Ralrivo billing",
                Width = 460,
                Height = 170,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new Avalonia.Controls.TextBlock { Text = exception.Message, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(24) }
            };
            await dialog.ShowDialog(window);
        }
        finally
        {
            _openingCheckout = false;
            if (_pendingCheckoutPlan is not null)
                _ = OpenPendingCheckoutAsync(desktop);
        }
    }
}
