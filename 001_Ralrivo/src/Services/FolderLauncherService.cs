using System.Diagnostics;

namespace Ralrivo.Services;

/// <summary>
/// Opens folders in the system's file manager: Explorer on Windows, Finder (open) on macOS and
/// the desktop's default (xdg-open) elsewhere.
/// </summary>
public sealed class FolderLauncherService : IFolderLauncherService
{
    /// <summary>
    /// A folder that does not exist is refused with an error instead of letting the file manager
    /// open some other place.
    /// </summary>
    public void OpenFolder(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            throw new DirectoryNotFoundException("The folder does not exist.");

        Launch(Path.GetFullPath(folderPath));
    }

    /// <summary>
    /// A network location (\\server\share, smb://…) may be unreachable at the moment, so it is
    /// handed to the file manager as given, which can then ask to connect.
    /// </summary>
    public void OpenNetworkLocation(string location)
    {
        if (string.IsNullOrWhiteSpace(location))
            throw new ArgumentException("No network location was given.", nameof(location));

        Launch(location.Trim());
    }

    private static void Launch(string target)
    {
        var fileManager = OperatingSystem.IsWindows() ? "explorer.exe"
            : OperatingSystem.IsMacOS() ? "open"
            : "xdg-open";
        var startInfo = new ProcessStartInfo(fileManager) { UseShellExecute = false };
        startInfo.ArgumentList.Add(target);
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException($"{fileManager} could not be started.");
    }
}
