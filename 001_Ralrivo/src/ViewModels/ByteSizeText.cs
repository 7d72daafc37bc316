namespace Ralrivo.ViewModels;

internal static class ByteSizeText
{
    /// <summary>
    /// The same 1024-step form MainWindowViewModel shows: 1536 gives "1.5 KB"; negative gives 0 B.
    /// </summary>
    public static string Format(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = Math.Max(0, bytes);
        var unitIndex = 0;
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return $"{value:0.##} {units[unitIndex]}";
    }
}
