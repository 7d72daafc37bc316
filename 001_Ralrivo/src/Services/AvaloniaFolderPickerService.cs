using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace Ralrivo.Services;

/// <summary>
/// Shows the system's folder dialog over the given window.
/// </summary>
public sealed class AvaloniaFolderPickerService(Window window) : IFolderPickerService
{
    /// <summary>
    /// The dialog starts in currentPath when that folder exists. Cancelling, or a pick that has no
    /// local path, gives null.
    /// </summary>
    public async Task<string?> PickFolderAsync(string title, string? currentPath = null)
    {
        var storage = window.StorageProvider;
        IStorageFolder? startLocation = null;
        if (!string.IsNullOrWhiteSpace(currentPath) && Directory.Exists(currentPath))
            startLocation = await storage.TryGetFolderFromPathAsync(currentPath);

        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            SuggestedStartLocation = startLocation
        });

        return folders.Count == 0 ? null : folders[0].TryGetLocalPath();
    }
}
