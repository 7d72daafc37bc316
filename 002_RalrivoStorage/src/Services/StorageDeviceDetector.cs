/*
 * Enumerates mounted drives on the thread pool and builds one StorageDeviceInfo per drive. Each
 * drive is read through DriveInfo with every property guarded. It is then probed by the Windows or
 * macOS inspector, chosen by the running OS, and passed through VirtualStorageDetector and then
 * StorageDeviceClassifier. The classification is merged with the raw probe fields into the result.
 */
using System.IO;
using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

public sealed class StorageDeviceDetector : IStorageDeviceDetector
{
    /// <summary>
    /// Task.Run moves the blocking drive and device queries off the caller; a token already
    /// cancelled before the task starts gives a cancelled task without running Detect.
    /// </summary>
    public Task<IReadOnlyList<StorageDeviceInfo>> DetectAsync(CancellationToken cancellationToken = default)
        => Task.Run<IReadOnlyList<StorageDeviceInfo>>(() => Detect(cancellationToken), cancellationToken);

    private static IReadOnlyList<StorageDeviceInfo> Detect(CancellationToken cancellationToken)
    {
        var results = new List<StorageDeviceInfo>();
        // Sorting by name with ordinal ignore-case gives a stable order, for example C:\ before
        // D:\, whatever order the system enumerates.
        foreach (var drive in DriveInfo.GetDrives().OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Cancellation is checked between drives, so a slow inspection of one drive finishes
            // before the request is honoured.
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(InspectDrive(drive));
        }
        return results;
    }

    private static StorageDeviceInfo InspectDrive(DriveInfo drive)
    {
        // IsReady is read first because label, format and sizes are read only for ready drives;
        // otherwise they stay empty or null.
        var ready = SafeRead(() => drive.IsReady, false);
        var driveType = SafeRead(() => drive.DriveType, DriveType.Unknown);
        var label = ready ? SafeRead(() => drive.VolumeLabel, string.Empty) : string.Empty;
        var format = ready ? SafeRead(() => drive.DriveFormat, string.Empty) : string.Empty;
        WindowsStorageProbe? windowsProbe = null;
        MacStorageProbe? macProbe = null;
        // Only one probe is attempted per platform; elsewhere both stay null and classification
        // relies on DriveInfo alone.
        if (OperatingSystem.IsWindows()) windowsProbe = WindowsStorageDeviceInspector.TryInspect(drive.Name);
        else if (OperatingSystem.IsMacOS()) macProbe = MacStorageDeviceInspector.TryInspect(drive.Name);
        // Virtual detection sees only Windows probe fields plus label and format; on macOS the
        // probe-derived arguments are empty or Unknown.
        var virtualStorage = VirtualStorageDetector.Detect(
            label,
            format,
            windowsProbe?.DosDevicePath ?? string.Empty,
            windowsProbe?.BusType ?? WindowsStorageBusType.Unknown,
            windowsProbe?.Vendor ?? string.Empty,
            windowsProbe?.Product ?? string.Empty);
        var classification = StorageDeviceClassifier.Classify(driveType, ready, windowsProbe, virtualStorage, macProbe);

        // Shared fields take the Windows probe first, then the macOS probe, then a fallback; sizes
        // are read only for ready drives and become null if the read throws.
        return new StorageDeviceInfo
        {
            RootPath = drive.Name,
            VolumeLabel = label,
            FileSystem = format,
            DriveType = driveType,
            IsReady = ready,
            Category = classification.Category,
            Confidence = classification.Confidence,
            BusType = ResolveBusType(windowsProbe, macProbe),
            Vendor = windowsProbe?.Vendor ?? macProbe?.Vendor ?? string.Empty,
            Product = windowsProbe?.Product ?? macProbe?.Product ?? string.Empty,
            SerialNumber = windowsProbe?.SerialNumber ?? string.Empty,
            DosDevicePath = windowsProbe?.DosDevicePath ?? FormatMacDevicePath(macProbe?.BsdName),
            VirtualProvider = virtualStorage?.Provider ?? string.Empty,
            IsMediaRemovable = windowsProbe?.IsMediaRemovable ?? macProbe?.IsRemovable ?? driveType == DriveType.Removable,
            IsDeviceHotPlug = windowsProbe?.IsDeviceHotPlug ?? macProbe?.IsDeviceHotPlug ?? false,
            Evidence = classification.Evidence,
            ProbeMessage = windowsProbe?.Message ?? macProbe?.Message ?? (OperatingSystem.IsWindows() ? "Windows 设备查询未返回信息" : "当前平台使用 DriveInfo 降级检测"),
            TotalBytes = ready ? SafeRead(() => drive.TotalSize, (long?)null) : null,
            AvailableBytes = ready ? SafeRead(() => drive.AvailableFreeSpace, (long?)null) : null
        };
    }

    /// <summary>
    /// Returns empty for a blank BSD name; otherwise disk2s1, for example, becomes /dev/disk2s1.
    /// </summary>
    private static string FormatMacDevicePath(string? bsdName)
        => string.IsNullOrWhiteSpace(bsdName) ? string.Empty : "/dev/" + bsdName;

    /// <summary>
    /// A Windows probe wins even if its display name is empty; otherwise the macOS protocol is
    /// shown, or a placeholder when it is blank.
    /// </summary>
    private static string ResolveBusType(WindowsStorageProbe? windowsProbe, MacStorageProbe? macProbe)
    {
        if (windowsProbe is not null) return windowsProbe.BusTypeDisplayName;
        return string.IsNullOrWhiteSpace(macProbe?.Protocol) ? "不可用" : macProbe.Protocol;
    }

    /// <summary>
    /// Any exception from the getter is swallowed and replaced by the fallback, so one unreadable
    /// property does not abort the drive scan.
    /// </summary>
    private static T SafeRead<T>(Func<T> getter, T fallback)
    {
        try { return getter(); }
        catch (Exception) { return fallback; }
    }
}
