using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.QuickTime;
using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

public sealed class MediaMetadataReader : IMediaMetadataReader
{
    /// <summary>
    /// The capture time comes from the file's embedded metadata (EXIF for photos, the QuickTime
    /// movie header for videos); a file without one, or one that can't be parsed, falls back to its
    /// last write time.
    /// </summary>
    public MediaFileMetadata Read(string path, MediaFileKind kind)
    {
        var info = new FileInfo(path);
        var captured = kind == MediaFileKind.Audio ? null : TryReadCaptureTime(path);
        return new MediaFileMetadata(
            info.FullName,
            info.Name,
            info.Length,
            captured ?? info.LastWriteTime,
            captured is null ? CaptureTimeSource.FileSystemFallback : CaptureTimeSource.EmbeddedMetadata,
            kind);
    }

    private static DateTime? TryReadCaptureTime(string path)
    {
        IReadOnlyList<MetadataExtractor.Directory> directories;
        try
        {
            directories = ImageMetadataReader.ReadMetadata(path);
        }
        catch (Exception exception) when (exception is ImageProcessingException or IOException or UnauthorizedAccessException)
        {
            return null;
        }

        foreach (var subIfd in directories.OfType<ExifSubIfdDirectory>())
        {
            if (subIfd.TryGetDateTime(ExifDirectoryBase.TagDateTimeOriginal, out var original)) return original;
            if (subIfd.TryGetDateTime(ExifDirectoryBase.TagDateTimeDigitized, out var digitized)) return digitized;
        }

        foreach (var ifd0 in directories.OfType<ExifIfd0Directory>())
        {
            if (ifd0.TryGetDateTime(ExifDirectoryBase.TagDateTime, out var dateTime)) return dateTime;
        }

        // QuickTime stores UTC seconds since 1904; an unset header reads as that epoch itself.
        foreach (var movie in directories.OfType<QuickTimeMovieHeaderDirectory>())
        {
            if (movie.TryGetDateTime(QuickTimeMovieHeaderDirectory.TagCreated, out var created) && created.Year > 1904)
                return DateTime.SpecifyKind(created, DateTimeKind.Utc).ToLocalTime();
        }

        return null;
    }
}
