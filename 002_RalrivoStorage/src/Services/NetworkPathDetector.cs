using System.IO;

namespace Ralrivo.Storage.Services;

public static class NetworkPathDetector
{
    /// <summary>
    /// File system names of network mounts as Linux and macOS report them; FUSE mounts carry a
    /// "fuse." prefix on Linux, which is dropped before the lookup.
    /// </summary>
    private static readonly HashSet<string> NetworkFileSystems = new(StringComparer.OrdinalIgnoreCase)
    {
        "nfs", "nfs4", "cifs", "smb", "smb2", "smb3", "smbfs", "afpfs", "webdav", "davfs", "sshfs", "ncpfs", "afs"
    };

    /// <summary>
    /// A UNC path (\\server\share, or \\?\UNC\server\share) is always a network path. Otherwise
    /// Windows asks the drive letter's type, and Linux and macOS look at the mount that holds the
    /// path. The path need not exist. An empty path or a failed lookup gives false.
    /// </summary>
    public static bool IsNetworkPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var trimmed = path.Trim();
        if (trimmed.StartsWith(@"\\?\", StringComparison.Ordinal) || trimmed.StartsWith(@"\\.\", StringComparison.Ordinal))
            return trimmed.AsSpan(4).StartsWith(@"UNC\", StringComparison.OrdinalIgnoreCase);
        if (trimmed.StartsWith(@"\\", StringComparison.Ordinal)) return true;
        if (OperatingSystem.IsWindows() && trimmed.StartsWith("//", StringComparison.Ordinal)) return true;

        try
        {
            var drive = WorkspaceStorageInspector.FindVolume(Path.GetFullPath(trimmed));
            if (drive is null) return false;
            if (drive.DriveType == DriveType.Network) return true;
            return !OperatingSystem.IsWindows() && (IsNetworkFileSystem(drive.DriveFormat) || IsNetworkFileSystem(ReadLinuxMountType(drive.Name)));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    internal static bool IsNetworkFileSystem(string? fileSystem)
    {
        if (string.IsNullOrWhiteSpace(fileSystem)) return false;
        var name = fileSystem.Trim();
        if (name.StartsWith("fuse.", StringComparison.OrdinalIgnoreCase)) name = name[5..];
        return NetworkFileSystems.Contains(name);
    }

    /// <summary>
    /// DriveInfo names a FUSE mount only "fuse" on Linux, so the full type (such as fuse.sshfs) is
    /// read from the kernel's mount table, where spaces in mount points are written as \040.
    /// </summary>
    private static string? ReadLinuxMountType(string mountPoint)
    {
        if (!OperatingSystem.IsLinux() || !File.Exists("/proc/self/mounts")) return null;
        string? type = null;
        foreach (var line in File.ReadLines("/proc/self/mounts"))
        {
            var fields = line.Split(' ');
            // A later line for the same mount point is mounted over the earlier one.
            if (fields.Length > 2 && fields[1].Replace(@"\040", " ", StringComparison.Ordinal).TrimEnd('/') == mountPoint.TrimEnd('/'))
                type = fields[2];
        }
        return type;
    }
}
