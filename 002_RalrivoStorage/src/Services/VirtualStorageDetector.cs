/*
 * Recognises cloud-sync and virtual-filesystem volumes from the text a drive exposes. Detect joins
 * the non-blank label, filesystem, device path, vendor and product into one identity string. It
 * checks cloud provider signals first, then a Windows virtual bus type, then generic virtual
 * filesystem driver names. The first hit returns a detection with category, provider and evidence;
 * no hit returns null, and StorageDeviceClassifier then goes on to its other checks.
 */
using System.Linq;
using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

internal static class VirtualStorageDetector
{
    /// <summary>
    /// Providers are tried top to bottom and the first provider with any matching signal wins, so
    /// an entry placed earlier takes priority over a later one whose signal also matches.
    /// </summary>
    private static readonly (string Provider, string[] Signals)[] CloudProviders =
    {
        ("Google Drive", new[] { "google drive", "googledrivefs", "googlefs" }),
        ("Microsoft OneDrive", new[] { "onedrive" }),
        ("Dropbox", new[] { "dropbox" }),
        ("Box Drive", new[] { "box drive", "boxdrive", "boxfs" }),
        ("Apple iCloud", new[] { "icloud" }),
        ("pCloud", new[] { "pcloud" }),
        ("MEGA", new[] { "megafs", "mega drive", "megadrive" }),
        ("Proton Drive", new[] { "proton drive", "protondrive" }),
        ("Egnyte", new[] { "egnyte" }),
        ("Tresorit", new[] { "tresorit" }),
        ("Citrix ShareFile", new[] { "sharefile" }),
        ("Sync.com", new[] { "sync.com drive", "syncdotcom" }),
        ("rclone", new[] { "rclone" })
    };

    /// <summary>
    /// Plain substrings of filesystem names and device paths; the escaped path entry is matched
    /// against the DOS device path included in the identity.
    /// </summary>
    private static readonly string[] VirtualFileSystemSignals =
    {
        "winfsp", "dokan", "cbfs", "cloudfs", "webdav", "\\device\\mup", "networkredirector", "virtiofs", "projfs"
    };

    public static VirtualStorageDetection? Detect(string volumeLabel, string fileSystem, string dosDevicePath, WindowsStorageBusType busType, string vendor, string product)
    {
        // Treat every provider as case-insensitive because Windows filesystem drivers
        // and third-party cloud clients are inconsistent about internal capitalization.
        var identity = string.Join(" | ", new[] { volumeLabel, fileSystem, dosDevicePath, vendor, product }.Where(value => !string.IsNullOrWhiteSpace(value)));
        // The " | " separator stops a signal from spanning two fields, so a label ending in "box"
        // and a filesystem starting with "drive" do not form "box drive"; within one field any
        // substring matches.
        foreach (var provider in CloudProviders)
        {
            var match = provider.Signals.FirstOrDefault(signal => identity.Contains(signal, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
                return new VirtualStorageDetection(StorageCategory.CloudStorage, provider.Provider, $"Detected {provider.Provider} from virtual-drive identifier '{match}'.");
        }
        // The bus type is checked after cloud providers, so a cloud drive on a virtual bus still
        // reports its provider.
        if (busType is WindowsStorageBusType.Virtual or WindowsStorageBusType.FileBackedVirtual)
            return new VirtualStorageDetection(StorageCategory.VirtualStorage, string.Empty, $"Windows reports the storage bus as {busType}.");
        // Runs last, so a virtual bus result wins over a filesystem-name hit, and only the first
        // matching signal is named in the evidence.
        var filesystem = VirtualFileSystemSignals.FirstOrDefault(signal => identity.Contains(signal, StringComparison.OrdinalIgnoreCase));
        return filesystem is null ? null : new VirtualStorageDetection(StorageCategory.VirtualStorage, string.Empty, $"Detected virtual filesystem identifier '{filesystem}'.");
    }
}
