/*
 * Maps one volume's drive type, readiness and optional Windows or macOS probe data to a storage
 * category, a confidence level and an evidence string. Classify is an ordered chain of checks, and
 * the first match wins. The order is: a supplied virtual-storage detection, then optical, network
 * and RAM drives as the system reports them, then macOS network and disk-image signals, then an
 * SD/MMC bus or protocol. After those come CF or SD keywords in vendor and product text, then
 * removable and USB hints, and finally fixed or unknown. The regexes are source-generated and
 * match case-insensitively and culture-invariantly.
 */
using System.IO;
using System.Text.RegularExpressions;
using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

internal static partial class StorageDeviceClassifier
{
    /// <summary>
    /// Either probe may be null; the null-conditional reads make an absent probe behave like one
    /// whose flags are false and whose text is empty.
    /// </summary>
    public static ClassificationResult Classify(DriveType driveType, bool isReady, WindowsStorageProbe? probe, VirtualStorageDetection? virtualStorage = null, MacStorageProbe? macProbe = null)
    {
        // An upstream virtual or cloud detection overrides everything, even a CD-ROM or network
        // drive type, and keeps its own category and evidence.
        if (virtualStorage is not null) return new ClassificationResult(virtualStorage.Category, DetectionConfidence.High, virtualStorage.Evidence);
        if (driveType == DriveType.CDRom) return Fixed(StorageCategory.Optical, "系统将该卷报告为光驱");
        if (driveType == DriveType.Network) return Fixed(StorageCategory.Network, "系统将该卷报告为网络驱动器");
        if (driveType == DriveType.Ram) return Fixed(StorageCategory.RamDisk, "系统将该卷报告为 RAM 磁盘");
        if (macProbe?.IsVolumeNetwork == true)
        {
            return Fixed(StorageCategory.Network, "macOS Disk Arbitration 将该卷报告为网络卷");
        }

        // Trim removes spaces only at the ends, so blank middle parts leave inner spaces; with no
        // macOS probe the text is empty.
        var macText = $"{macProbe?.Vendor} {macProbe?.Model} {macProbe?.MediaName}".Trim();
        // The protocol is joined with the descriptive text, so a disk-image marker in either one,
        // for example a model of "Disk Image", yields VirtualStorage.
        if (macProbe is not null && DiskImagePattern().IsMatch(macProbe.Protocol + " " + macText))
        {
            return new ClassificationResult(StorageCategory.VirtualStorage, DetectionConfidence.High, "macOS Disk Arbitration 将该卷报告为磁盘映像或虚拟设备");
        }

        // The macOS text is folded in so the CF and SD keyword checks below cover both platforms.
        var descriptiveText = $"{probe?.Vendor} {probe?.Product} {macText}".Trim();
        // A bus type is stronger evidence than keyword text, which is why it is checked first and
        // reported with High confidence.
        if (probe?.BusType is WindowsStorageBusType.Sd or WindowsStorageBusType.Mmc)
        {
            var bus = probe.BusType == WindowsStorageBusType.Sd ? "SD" : "MMC";
            return new ClassificationResult(StorageCategory.SdCard, DetectionConfidence.High, $"Windows 存储总线类型为 {bus}；协议层无法区分 SD 与 microSD 外形");
        }

        if (macProbe is not null && SdPattern().IsMatch(macProbe.Protocol))
        {
            return new ClassificationResult(StorageCategory.SdCard, DetectionConfidence.High,
                $"macOS 存储协议为“{macProbe.Protocol}”；协议层无法区分 SD 与 microSD 外形");
        }

        // CF is tested before SD, so an identity that names both slots, as a multi-slot reader
        // might, is classed as CompactFlash.
        if (CompactFlashPattern().IsMatch(descriptiveText)) return new ClassificationResult(StorageCategory.CompactFlash, DetectionConfidence.Medium, $"设备标识“{descriptiveText}”包含 CF/CompactFlash 特征；USB 读卡器可能只暴露插槽名称");
        if (SdPattern().IsMatch(descriptiveText)) return new ClassificationResult(StorageCategory.SdCard, DetectionConfidence.Medium, $"设备标识“{descriptiveText}”包含 SD/MMC 特征；USB 读卡器通常不能报告卡片外形");

        // Needs both the USB protocol and removability; a removable non-USB device falls to the
        // next check and becomes OtherRemovable.
        if (macProbe is not null && UsbPattern().IsMatch(macProbe.Protocol) && macProbe.IsRemovable)
        {
            return new ClassificationResult(StorageCategory.UsbRemovable, DetectionConfidence.High, "macOS 报告为 USB 协议上的可移除、可推出或外置设备");
        }

        if (macProbe?.IsRemovable == true)
        {
            return new ClassificationResult(StorageCategory.OtherRemovable, DetectionConfidence.Medium, "macOS 报告该卷的介质可移除、可推出或设备为外置");
        }

        var removableMedia = probe?.IsMediaRemovable == true;
        var hotPlug = probe?.IsDeviceHotPlug == true;
        // DriveType.Removable counts even without a Windows probe, so on other platforms the
        // DriveInfo report alone still reaches OtherRemovable.
        var isRemovableClass = driveType == DriveType.Removable || removableMedia;
        // Hot-plug counts only on USB; a hot-plug fixed disk on another bus falls through to
        // Fixed, with a hot-plug note in its evidence.
        if (probe?.BusType == WindowsStorageBusType.Usb && (isRemovableClass || hotPlug))
        {
            return new ClassificationResult(StorageCategory.UsbRemovable, DetectionConfidence.High, "Windows 报告为 USB 总线上的可移除或热插拔设备；未发现可确认具体卡片类型的标识");
        }

        if (isRemovableClass)
        {
            // A removable drive that is not ready usually means an empty reader slot, so the
            // evidence adds that hint.
            var mediaHint = isReady ? string.Empty : "，当前可能未插入介质";
            return new ClassificationResult(StorageCategory.OtherRemovable, DetectionConfidence.Low, "系统报告为可移动设备，但没有 SD/CF 专用标识" + mediaHint);
        }

        if (driveType == DriveType.Fixed)
        {
            return new ClassificationResult(StorageCategory.Fixed, DetectionConfidence.NotApplicable, hotPlug ? "系统报告为固定磁盘，但设备支持热插拔" : "系统将该卷报告为固定磁盘");
        }

        return new ClassificationResult(StorageCategory.Unknown, DetectionConfidence.Low, "系统没有提供足够的设备类型信息");
    }

    /// <summary>
    /// Used for categories the operating system reports directly, where a confidence level does not
    /// apply.
    /// </summary>
    private static ClassificationResult Fixed(StorageCategory category, string evidence) => new(category, DetectionConfidence.NotApplicable, evidence);
    /// <summary>
    /// Word boundaries keep "cfg" or "scf" from matching; the cfast and cfexpress variants are
    /// accepted.
    /// </summary>
    [GeneratedRegex(@"compact\s*flash|\bcf(?:ast|express)?\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CompactFlashPattern();
    /// <summary>
    /// Matches sd, sdhc, sdxc, sduc and mmc as whole words plus the spelled-out forms, so "USB SDXC
    /// Reader" matches but "ssd" does not.
    /// </summary>
    [GeneratedRegex(@"micro\s*sd|secure\s*digital|\bsd(?:hc|xc|uc)?\b|\bmmc\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SdPattern();

    /// <summary>
    /// Whole-word match, so a protocol of "USB" matches but usb embedded inside a longer word does
    /// not.
    /// </summary>
    [GeneratedRegex(@"\busb\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UsbPattern();

    [GeneratedRegex(@"disk\s*image|virtual\s*(?:disk|interface|device)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DiskImagePattern();
}
