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
    private readonly ILocalizationService _localization;

    public StorageDeviceItemViewModel(StorageDeviceInfo device, ILocalizationService localization, Action<string> openFolder)
    {
        Device = device;
        _localization = localization;
        OpenFolderCommand = new RelayCommand(() => openFolder(RootPath));
    }

    public StorageDeviceInfo Device { get; }

    public string RootPath => Device.RootPath;

    public string VolumeLabel => Device.VolumeLabel;

    public long? TotalBytes => Device.TotalBytes;

    public IRelayCommand OpenFolderCommand { get; }

    /// <summary>
    /// The badge shows the kind of source: SD, CF, USB, or the first letters of the name for
    /// anything else.
    /// </summary>
    public string Initials => Device.Category switch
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
            Device.AvailableBytes is null ? "DeviceDetails" : "DeviceDetailsWithFree",
            _localization.Get($"StorageCategory{Device.Category}"),
            ByteSizeText.Format(totalBytes),
            ByteSizeText.Format(Device.AvailableBytes ?? 0))
        : _localization.Get($"StorageCategory{Device.Category}");

    public void RefreshLocalization()
    {
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Initials));
        OnPropertyChanged(nameof(Details));
    }
}
