using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

public static class MediaFileClassifier
{
    private static readonly HashSet<string> PhotoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".jpe", ".heic", ".heif", ".hif", ".png", ".tif", ".tiff", ".webp", ".avif",
        ".dng", ".cr2", ".cr3", ".crw", ".nef", ".nrw", ".arw", ".srf", ".sr2", ".raf", ".orf", ".rw2",
        ".raw", ".pef", ".srw", ".x3f", ".3fr", ".fff", ".iiq", ".mef", ".mos", ".erf", ".kdc", ".dcr", ".rwl", ".gpr"
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".m4v", ".avi", ".mts", ".m2ts", ".mxf", ".mkv", ".3gp", ".wmv", ".mpg", ".mpeg", ".insv", ".lrv", ".crm", ".braw", ".r3d"
    };

    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".wav", ".mp3", ".m4a", ".aac", ".flac", ".aif", ".aiff", ".ogg", ".wma", ".bwf"
    };

    /// <summary>
    /// The kind is decided by the extension alone; files of any other extension are not media.
    /// </summary>
    public static bool TryGetKind(string path, out MediaFileKind kind)
    {
        var extension = Path.GetExtension(path);
        kind = PhotoExtensions.Contains(extension) ? MediaFileKind.Photo
            : VideoExtensions.Contains(extension) ? MediaFileKind.Video
            : AudioExtensions.Contains(extension) ? MediaFileKind.Audio
            : MediaFileKind.Other;
        return kind != MediaFileKind.Other;
    }
}
