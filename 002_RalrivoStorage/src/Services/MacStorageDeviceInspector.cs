using System.Diagnostics;
using System.Xml;
using System.Xml.Linq;

namespace Ralrivo.Storage.Services;

/// <summary>
/// Asks macOS's disk tool (`diskutil info -plist &lt;mount point&gt;`) about the device behind one
/// volume. Network mounts are answered from the mount's file system alone, since diskutil knows
/// only local disks and may stall on an unreachable share.
/// </summary>
internal static class MacStorageDeviceInspector
{
    private static readonly TimeSpan DiskToolTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Gives null off macOS, or when diskutil is missing, fails, stalls or answers something that
    /// is not a plist; never throws.
    /// </summary>
    public static MacStorageProbe? TryInspect(string rootPath)
    {
        if (!OperatingSystem.IsMacOS() || string.IsNullOrWhiteSpace(rootPath)) return null;
        try
        {
            if (NetworkPathDetector.IsNetworkPath(rootPath))
                return new MacStorageProbe(string.Empty, null, null, null, null, false, false, true, "该卷挂载自网络文件系统");

            var start = new ProcessStartInfo("diskutil")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            start.ArgumentList.Add("info");
            start.ArgumentList.Add("-plist");
            start.ArgumentList.Add(rootPath);
            using var process = Process.Start(start);
            if (process is null) return null;
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(DiskToolTimeout))
            {
                try { process.Kill(true); } catch (InvalidOperationException) { }
                return null;
            }

            return process.ExitCode == 0 && output.Wait(DiskToolTimeout) ? ParseDiskInfo(output.Result) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps the top-level dictionary of diskutil's plist: BusProtocol, MediaName (else
    /// IORegistryEntryName), DeviceIdentifier. The volume counts as removable when diskutil calls
    /// the media removable or ejectable or the device external, and as a hot-plug device when the
    /// device is not internal. diskutil names no vendor or model, so those stay null. Gives null
    /// for text that is not a plist dictionary.
    /// </summary>
    internal static MacStorageProbe? ParseDiskInfo(string plist)
    {
        XDocument document;
        try
        {
            using var reader = XmlReader.Create(new StringReader(plist), new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
            document = XDocument.Load(reader);
        }
        catch (XmlException)
        {
            return null;
        }

        var dictionary = document.Root?.Element("dict");
        if (document.Root?.Name != "plist" || dictionary is null) return null;
        var values = new Dictionary<string, XElement>(StringComparer.Ordinal);
        foreach (var key in dictionary.Elements("key"))
        {
            if (key.ElementsAfterSelf().FirstOrDefault() is { } value && value.Name != "key")
                values.TryAdd(key.Value, value);
        }

        string? Text(string name) => values.TryGetValue(name, out var value) && value.Name == "string" && !string.IsNullOrWhiteSpace(value.Value) ? value.Value.Trim() : null;
        bool? Flag(string name) => values.TryGetValue(name, out var value) && value.Name.LocalName is "true" or "false" ? value.Name == "true" : null;

        var isInternal = Flag("Internal");
        var isRemovable = Flag("Removable") == true || Flag("RemovableMedia") == true
            || Flag("Ejectable") == true || Flag("EjectableMedia") == true
            || Flag("RemovableMediaOrExternalDevice") == true || isInternal == false;
        var protocol = Text("BusProtocol") ?? string.Empty;
        var isNetwork = NetworkPathDetector.IsNetworkFileSystem(Text("FilesystemType"));
        return new MacStorageProbe(
            protocol,
            null,
            null,
            Text("MediaName") ?? Text("IORegistryEntryName"),
            Text("DeviceIdentifier"),
            isRemovable,
            isInternal == false,
            isNetwork,
            protocol.Length == 0 ? "diskutil 未报告存储协议" : $"diskutil 报告存储协议为 {protocol}");
    }
}
