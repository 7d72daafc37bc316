using CommunityToolkit.Mvvm.Input;
using Ralrivo.Services;
using Ralrivo.Storage.Integration.Lightroom;

namespace Ralrivo.ViewModels;

/// <summary>
/// The setup dialog for the Lightroom Classic plug-in that builds previews (or, with isExport,
/// exports JPGs): where the plug-in folder is, buttons to open it and Lightroom, and what the
/// last check found.
/// </summary>
public sealed class LightroomPreviewSetupViewModel : ViewModelBase
{
    private readonly ILightroomPluginService _pluginService;
    private readonly IFolderLauncherService _folderLauncher;
    private readonly ILocalizationService _localization;
    private readonly bool _isExport;
    private LightroomPreviewSetup? _setup;
    private string _statusText = string.Empty;

    public LightroomPreviewSetupViewModel(
        ILightroomPluginService pluginService,
        IFolderLauncherService folderLauncher,
        ILocalizationService localization,
        bool isExport)
    {
        _pluginService = pluginService;
        _folderLauncher = folderLauncher;
        _localization = localization;
        _isExport = isExport;
        OpenPluginFolderCommand = new RelayCommand(OpenPluginFolder);
        OpenLightroomCommand = new AsyncRelayCommand(OpenLightroomAsync);
        Refresh();
    }

    public string Title => _localization.Get(_isExport ? "LightroomExportSetupTitle" : "LightroomPreviewSetupTitle");

    public string Description => _localization.Get(_isExport ? "LightroomExportSetupDescription" : "LightroomPreviewSetupDescription");

    public string Step2Text => _localization.Get("LightroomPluginStep2");

    public string Step3Text => _localization.Get(_isExport ? "LightroomExportPluginStep3" : "LightroomPreviewPluginStep3");

    public string PluginFolderPath => _setup?.PluginFolderPath ?? string.Empty;

    public bool IsReady => _setup?.Status == LightroomPreviewSetupStatus.Ready;

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public IRelayCommand OpenPluginFolderCommand { get; }

    public IAsyncRelayCommand OpenLightroomCommand { get; }

    /// <summary>
    /// Checks the setup again; a check that throws is shown as its message and counts as not ready.
    /// </summary>
    public void Refresh()
    {
        try
        {
            _setup = _pluginService.CheckSetup();
            StatusText = _localization.Get($"LightroomSetupStatus{_setup.Status}");
        }
        catch (Exception exception)
        {
            _setup = null;
            StatusText = _localization.Format("LightroomSetupCheckFailed", exception.Message);
        }

        OnPropertyChanged(nameof(PluginFolderPath));
        OnPropertyChanged(nameof(IsReady));
    }

    /// <summary>
    /// The plug-in is prepared (written into its folder) before the folder is opened, so the user
    /// finds it there to add in Lightroom's Plug-in Manager.
    /// </summary>
    private void OpenPluginFolder()
    {
        try
        {
            var folder = _pluginService.PreparePlugin() ?? PluginFolderPath;
            _folderLauncher.OpenFolder(folder);
            Refresh();
        }
        catch (Exception exception)
        {
            StatusText = _localization.Format("ErrorOpenFolder", PluginFolderPath, exception.Message);
        }
    }

    private async Task OpenLightroomAsync()
    {
        try
        {
            await _pluginService.OpenLightroomAsync();
        }
        catch (Exception exception)
        {
            StatusText = _localization.Format("LightroomOpenFailed", exception.Message);
        }
    }
}
