namespace Ralrivo.Storage.Models;

/// <summary>
/// Folder naming validation outcomes. None is zero, so a default value reads as no error.
/// </summary>
public enum FolderNamingError
{
    None = 0,
    InvalidPreset = 1,
    RequiredText = 2,
    InvalidText = 3,
    TextTooLong = 4,
    ReservedDateMarker = 5
}
