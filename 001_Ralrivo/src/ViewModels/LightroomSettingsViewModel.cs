using System.Diagnostics;
using CommunityToolkit.Mvvm.Input;
using Ralrivo.Services;
using Ralrivo.Storage.Integration.Lightroom;

namespace Ralrivo.ViewModels;

/// <summary>
/// The Lightroom part of the settings: the develop preset applied to new catalogs and the
/// account's Lightroom plan as the Ralrivo service reports it, with subscribe and manage links.
/// </summary>
public sealed class LightroomSettingsViewModel : ViewModelBase
{
    /// <summary>
    /// The plan the subscribe button checks out.
    /// </summary>
    private const string SubscribePlan = "lightroom";

    private readonly ILocalizationService _localization;
    private readonly IRalrivoCloudCatalogService? _cloudCatalogs;
    private readonly AsyncRelayCommand _refreshAccessCommand;
    private readonly AsyncRelayCommand _subscribeCommand;
    private readonly AsyncRelayCommand _manageCommand;
    private string _presetPath = string.Empty;
    private RalrivoLightroomAccess? _access;
    private string? _accessError;
    private string _billingError = string.Empty;
    private bool _isBillingBusy;

    public LightroomSettingsViewModel(ILocalizationService localization, IRalrivoCloudCatalogService? cloudCatalogs)
    {
        _localization = localization;
        _cloudCatalogs = cloudCatalogs;
        _refreshAccessCommand = new AsyncRelayCommand(() => RefreshAccessAsync(refresh: true), CanUseBilling);
        _subscribeCommand = new AsyncRelayCommand(
            () => OpenBillingLinkAsync(cancellationToken => _cloudCatalogs!.CheckoutAsync(SubscribePlan, cancellationToken)),
            CanUseBilling);
        _manageCommand = new AsyncRelayCommand(
            () => OpenBillingLinkAsync(cancellationToken => _cloudCatalogs!.PortalAsync(cancellationToken)),
            CanUseBilling);
    }

    /// <summary>
    /// The Lightroom develop preset file; empty means no preset.
    /// </summary>
    public string PresetPath
    {
        get => _presetPath;
        set => SetProperty(ref _presetPath, value?.Trim() ?? string.Empty);
    }

    public IAsyncRelayCommand RefreshAccessCommand => _refreshAccessCommand;

    public IAsyncRelayCommand SubscribeCommand => _subscribeCommand;

    public IAsyncRelayCommand ManageCommand => _manageCommand;

    public bool IsBillingAvailable => _cloudCatalogs is not null;

    public bool HasActivePlan => _access?.IsActive == true;

    public bool IsBillingBusy
    {
        get => _isBillingBusy;
        private set
        {
            if (!SetProperty(ref _isBillingBusy, value)) return;
            _refreshAccessCommand.NotifyCanExecuteChanged();
            _subscribeCommand.NotifyCanExecuteChanged();
            _manageCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// What the service last reported: the active plan and its period end, no plan, a failed
    /// check, or that the check has not been made.
    /// </summary>
    public string AccessText => _cloudCatalogs is null
        ? _localization.Get("LightroomAccessUnavailable")
        : _accessError is not null
            ? _localization.Format("LightroomAccessCheckFailed", _accessError)
            : _access is null
                ? _localization.Get("LightroomAccessChecking")
                : _access.IsActive
                    ? _localization.Format(
                        "LightroomAccessActive",
                        _access.Plan,
                        _access.CurrentPeriodEndUtc?.ToLocalTime().ToString("yyyy-MM-dd") ?? "—")
                    : _localization.Format("LightroomAccessInactive", _access.Status);

    public string BillingError
    {
        get => _billingError;
        private set
        {
            if (!SetProperty(ref _billingError, value)) return;
            OnPropertyChanged(nameof(HasBillingError));
        }
    }

    public bool HasBillingError => !string.IsNullOrEmpty(BillingError);

    /// <summary>
    /// Sets the preset path from the saved settings and asks the service for the plan again.
    /// </summary>
    public void Load(string presetPath)
    {
        PresetPath = presetPath;
        BillingError = string.Empty;
        if (_cloudCatalogs is not null && !IsBillingBusy)
            _ = RefreshAccessAsync(refresh: false);
    }

    public void RefreshLocalization() => OnPropertyChanged(nameof(AccessText));

    public void ShowBillingError(string message) => BillingError = message;

    private bool CanUseBilling() => _cloudCatalogs is not null && !IsBillingBusy;

    /// <summary>
    /// Failures are shown in AccessText, never thrown, because this also runs unawaited from Load.
    /// </summary>
    private async Task RefreshAccessAsync(bool refresh)
    {
        if (_cloudCatalogs is null) return;
        IsBillingBusy = true;
        try
        {
            _access = await _cloudCatalogs.GetAccessAsync(refresh, CancellationToken.None);
            _accessError = null;
        }
        catch (Exception exception)
        {
            _access = null;
            _accessError = exception.Message;
        }
        finally
        {
            IsBillingBusy = false;
            OnPropertyChanged(nameof(HasActivePlan));
            OnPropertyChanged(nameof(AccessText));
        }
    }

    /// <summary>
    /// The service returns a link (checkout or customer portal) that opens in the default browser.
    /// </summary>
    private async Task OpenBillingLinkAsync(Func<CancellationToken, Task<Uri>> getLink)
    {
        IsBillingBusy = true;
        BillingError = string.Empty;
        try
        {
            var location = await getLink(CancellationToken.None);
            Process.Start(new ProcessStartInfo(location.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            BillingError = exception.Message;
        }
        finally
        {
            IsBillingBusy = false;
        }
    }
}
