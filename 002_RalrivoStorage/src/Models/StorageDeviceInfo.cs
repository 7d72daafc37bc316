using System.IO;

namespace Ralrivo.Storage.Models;

/// <summary>
/// One mounted volume as StorageDeviceDetector found it; the flags below are derived from the
/// classification and the removable flags the system reported.
/// </summary>
public sealed record StorageDeviceInfo
{
    public required string RootPath { get; init; }

    public string VolumeLabel { get; init; } = string.Empty;

    public string FileSystem { get; init; } = string.Empty;

    public DriveType DriveType { get; init; }

    public bool IsReady { get; init; }

    public StorageCategory Category { get; init; } = StorageCategory.Unknown;

    public DetectionConfidence Confidence { get; init; } = DetectionConfidence.Low;

    public string BusType { get; init; } = string.Empty;

    public string Vendor { get; init; } = string.Empty;

    public string Product { get; init; } = string.Empty;

    public string SerialNumber { get; init; } = string.Empty;

    public string DosDevicePath { get; init; } = string.Empty;

    public string VirtualProvider { get; init; } = string.Empty;

    public bool IsMediaRemovable { get; init; }

    public bool IsDeviceHotPlug { get; init; }

    public string Evidence { get; init; } = string.Empty;

    public string ProbeMessage { get; init; } = string.Empty;

    public long? TotalBytes { get; init; }

    public long? AvailableBytes { get; init; }

    public bool IsMemoryCard => Category is StorageCategory.SdCard or StorageCategory.CompactFlash;

    public bool IsVirtualOrCloud => Category is StorageCategory.CloudStorage or StorageCategory.VirtualStorage;

    /// <summary>
    /// Fixed, optical, network and RAM volumes never count, even with a removable flag.
    /// </summary>
    public bool IsRemovable => Category switch
    {
        StorageCategory.SdCard or StorageCategory.CompactFlash or StorageCategory.UsbRemovable or StorageCategory.OtherRemovable => true,
        StorageCategory.Unknown => IsMediaRemovable,
        _ => false
    };
}
