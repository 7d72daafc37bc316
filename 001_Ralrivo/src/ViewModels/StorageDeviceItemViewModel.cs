using CommunityToolkit.Mvvm.Input;
using Ralrivo.Services;
using Ralrivo.Storage.Models;

namespace Ralrivo.ViewModels;

/// <summary>
/// One import source in the device list: a detected card or drive, or a folder dropped on the
/// window. MainWindow.BuildFolderItem binds Initials, Name, Path, Details and OpenFolderCommand.
/// </summary>
public sealed class StorageDeviceItemViewModel : ViewModelBase
{
    private readonly StorageDeviceInfo _device;
    private readonly ILocalizationService _localization;

    public StorageDeviceItemViewModel(StorageDeviceInfo device, ILocalizationService localization, Action<string> openFolder)
    {
        _device = device;
        _localization = localization;
        OpenFolderCommand = new RelayCommand(() => openFolder(RootPath));
    }

    public string RootPath => _device.RootPath;

    public string VolumeLabel => _device.VolumeLabel;

    public long? TotalBytes => _device.TotalBytes;

    public IRelayCommand OpenFolderCommand { get; }

    /// <summary>
    /// The badge shows the kind of source: SD, CF, USB, or the first letters of the name for
    /// anything else.
    /// </summary>
    public string Initials => _device.Category switch
    {
        StorageCategory.SdCard => "SD",
        StorageCategory.CompactFlash => "CF",
        StorageCategory.UsbRemovable => "USB",
        _ => string.Concat(Name.Where(char.IsLetterOrDigit).Take(2)).ToUpperInvariant()
    };

    public string Name => string.IsNullOrWhiteSpace(VolumeLabel)
        ? _localization.Get("DeviceUnnamed")
        : VolumeLabel;

    public string Path => RootPath;

    /// <summary>
    /// Kind and size; the size part is left out when the system reported no capacity.
    /// </summary>
    public string Details => TotalBytes is { } totalBytes
        ? _localization.Format(
            _device.AvailableBytes is null ? "DeviceDetails" : "DeviceDetailsWithFree",
            _localization.Get($"StorageCategory{_device.Category}"),
            MainWindowViewModel.FormatBytes(totalBytes),
            MainWindowViewModel.FormatBytes(_device.AvailableBytes ?? 0))
        : _localization.Get($"StorageCategory{_device.Category}");

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Initials));
        OnPropertyChanged(nameof(Details));
    }
}
