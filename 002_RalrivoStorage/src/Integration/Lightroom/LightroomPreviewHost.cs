using System.Diagnostics;

namespace Ralrivo.Storage.Integration.Lightroom;

/// <summary>
/// Lightroom Classic as installed on this computer. RALRIVO_LIGHTROOM_PATH may name the executable
/// (or, on macOS, the .app); otherwise it is looked for where Adobe installs it on Windows and macOS.
/// The Lightroom it starts gets the exchange folder as RALRIVO_LIGHTROOM_EXCHANGE.
/// </summary>
internal sealed class LightroomPreviewHost(string exchangeFolder, string? executablePath = null) : ILightroomPreviewHost
{
    public const string PathVariable = "RALRIVO_LIGHTROOM_PATH";

    public string? FindExecutable()
    {
        var configured = executablePath ?? Environment.GetEnvironmentVariable(PathVariable);
        if (!string.IsNullOrWhiteSpace(configured))
        {
            return File.Exists(configured) || Directory.Exists(configured) ? Path.GetFullPath(configured) : null;
        }

        return Candidates().FirstOrDefault(path => File.Exists(path) || Directory.Exists(path));
    }

    /// <summary>
    /// Looks for a process named like the executable ("Lightroom" on Windows, "Adobe Lightroom
    /// Classic" on macOS).
    /// </summary>
    public bool IsRunning()
    {
        if (FindExecutable() is not { } executable)
        {
            return false;
        }

        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable));
        foreach (var process in processes)
        {
            process.Dispose();
        }

        return processes.Length > 0;
    }

    /// <summary>
    /// An empty catalog path starts Lightroom with the catalog it last had open. Lightroom is
    /// single-instance: started again with another catalog, the running one switches to it.
    /// </summary>
    public void Start(string catalogPath)
    {
        var executable = FindExecutable()
            ?? throw new InvalidOperationException("Lightroom Classic was not found on this computer.");
        var startInfo = executable.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo("open") { ArgumentList = { "-a", executable } }
            : new ProcessStartInfo(executable);
        if (!string.IsNullOrEmpty(catalogPath))
        {
            startInfo.ArgumentList.Add(catalogPath);
        }

        startInfo.UseShellExecute = false;
        startInfo.Environment["RALRIVO_LIGHTROOM_EXCHANGE"] = exchangeFolder;
        using var process = Process.Start(startInfo);
    }

    private static IEnumerable<string> Candidates()
    {
        if (OperatingSystem.IsWindows())
        {
            foreach (var programFiles in new[]
                     {
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                     }.Where(folder => folder.Length > 0))
            {
                var adobe = Path.Combine(programFiles, "Adobe");
                yield return Path.Combine(adobe, "Adobe Lightroom Classic", "Lightroom.exe");
                // Older releases put the year or "CC" in the folder name.
                if (Directory.Exists(adobe))
                {
                    foreach (var folder in Directory.EnumerateDirectories(adobe, "Adobe Lightroom Classic*").Order())
                    {
                        yield return Path.Combine(folder, "Lightroom.exe");
                    }
                }
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            yield return "/Applications/Adobe Lightroom Classic/Adobe Lightroom Classic.app";
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Applications",
                "Adobe Lightroom Classic",
                "Adobe Lightroom Classic.app");
        }
    }
}
