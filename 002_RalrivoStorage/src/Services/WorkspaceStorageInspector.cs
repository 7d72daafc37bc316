using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Ralrivo.Storage.Services;

public sealed record WorkspaceStorageInfo(string RootPath, long? TotalBytes, long? AvailableBytes);

public static class WorkspaceStorageInspector
{
    /// <summary>
    /// Reads the space of the volume that holds the path; a folder not made yet is measured at
    /// its nearest existing parent. AvailableBytes is what this user may write (quotas included).
    /// An empty path, or one whose volume can't be read, gives null.
    /// </summary>
    public static WorkspaceStorageInfo? TryInspect(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var existing = FindNearestExistingDirectory(Path.GetFullPath(path.Trim()));
            if (existing is null) return null;
            if (OperatingSystem.IsWindows())
            {
                // GetDiskFreeSpaceEx takes any folder, so UNC shares and folders with a volume
                // mounted in them are measured too, which DriveInfo can't do.
                return GetDiskFreeSpaceEx(existing, out var available, out var total, out _)
                    ? new WorkspaceStorageInfo(Path.GetPathRoot(existing) ?? existing, (long)total, (long)available)
                    : null;
            }

            // On Linux and macOS DriveInfo measures the file system of whatever path it is given.
            var drive = new DriveInfo(existing);
            return new WorkspaceStorageInfo(FindVolume(existing)?.Name ?? Path.GetPathRoot(existing) ?? existing, drive.TotalSize, drive.AvailableFreeSpace);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// The volume that holds a full path: the drive of its root on Windows (null for a UNC
    /// path), the mount point that is its longest leading folder on Linux and macOS.
    /// </summary>
    internal static DriveInfo? FindVolume(string fullPath)
    {
        if (OperatingSystem.IsWindows())
        {
            var root = Path.GetPathRoot(fullPath);
            return root is { Length: >= 2 } && root[1] == ':' ? new DriveInfo(root) : null;
        }

        DriveInfo? best = null;
        foreach (var drive in DriveInfo.GetDrives())
        {
            var mount = drive.Name.TrimEnd('/');
            var holds = mount.Length == 0
                || fullPath.Equals(mount, StringComparison.Ordinal)
                || fullPath.StartsWith(mount + "/", StringComparison.Ordinal);
            if (holds && (best is null || mount.Length > best.Name.TrimEnd('/').Length)) best = drive;
        }
        return best;
    }

    private static string? FindNearestExistingDirectory(string fullPath)
    {
        for (var current = fullPath; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if (Directory.Exists(current)) return current;
        }
        return null;
    }

    [SupportedOSPlatform("windows")]
    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalNumberOfBytes, out ulong totalNumberOfFreeBytes);
}
