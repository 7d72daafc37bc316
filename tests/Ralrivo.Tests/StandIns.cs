namespace Ralrivo.Tests;

/// <summary>
/// The stand-in programs in stubs/, built with the tests (ProjectReference without the assembly):
/// their own executables, found in their build output.
/// </summary>
internal static class StandIns
{
#if DEBUG
    private const string Configuration = "Debug";
#else
    private const string Configuration = "Release";
#endif

    public static string Lightroom => Find("Lightroom");

    public static string HootHoot => Find("HootHoot");

    private static string Find(string name)
    {
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (folder is not null && !Directory.Exists(Path.Combine(folder.FullName, "stubs", name)))
        {
            folder = folder.Parent;
        }

        var executable = Path.Combine(folder?.FullName ?? "", "stubs", name, "bin", Configuration, "net10.0",
            OperatingSystem.IsWindows() ? name + ".exe" : name);
        return File.Exists(executable) ? executable : throw new FileNotFoundException("The stand-in isn't built.", executable);
    }

    /// <summary>
    /// Deletes a folder a stand-in may still be writing in; the stand-ins stop once it is gone.
    /// </summary>
    public static void DeleteFolder(string path)
    {
        for (var attempt = 0; attempt < 20 && Directory.Exists(path); attempt++)
        {
            try
            {
                Directory.Delete(path, true);
            }
            catch (IOException)
            {
                Thread.Sleep(100);
            }
        }
    }
}
