/*
 * Carries a storage device's bus type, its optional vendor, product and serial strings, its
 * removable and hot-plug flags, an optional DOS device path and a message, and turns the bus type
 * into a readable label.
 */
namespace Ralrivo.Storage.Services;

internal sealed record WindowsStorageProbe(
    WindowsStorageBusType BusType,
    string? Vendor,
    string? Product,
    string? SerialNumber,
    bool IsMediaRemovable,
    bool IsDeviceHotPlug,
    string? DosDevicePath,
    string Message)
{
    /// <summary>
    /// Listed bus types get fixed labels such as NVMe or Storage Spaces, and any other value falls
    /// back to its enum name through ToString.
    /// </summary>
    public string BusTypeDisplayName => BusType switch
    {
        WindowsStorageBusType.Sd => "SD",
        WindowsStorageBusType.Mmc => "MMC",
        WindowsStorageBusType.Usb => "USB",
        WindowsStorageBusType.Nvme => "NVMe",
        WindowsStorageBusType.Sata => "SATA",
        WindowsStorageBusType.Ata => "ATA",
        WindowsStorageBusType.Atapi => "ATAPI",
        WindowsStorageBusType.Scsi => "SCSI",
        WindowsStorageBusType.Ieee1394 => "IEEE 1394",
        WindowsStorageBusType.Virtual => "Virtual",
        WindowsStorageBusType.FileBackedVirtual => "File-backed virtual",
        WindowsStorageBusType.Spaces => "Storage Spaces",
        WindowsStorageBusType.Ufs => "UFS",
        WindowsStorageBusType.Unknown => "Unknown",
        _ => BusType.ToString()
    };
}
