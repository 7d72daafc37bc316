/*
 * Asks for a folder under a given title, optionally starting from currentPath; the returned path
 * is nullable.
 */
namespace Ralrivo.Services;

public interface IFolderPickerService
{
    Task<string?> PickFolderAsync(string title, string? currentPath = null);
}
