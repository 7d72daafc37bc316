/*
 * One media file's path, size, kind, and capture time with its source.
 */
namespace Ralrivo.Storage.Models;

public sealed record MediaFileMetadata(
    string Path,
    string FileName,
    long Size,
    DateTime CaptureTime,
    CaptureTimeSource CaptureTimeSource,
    MediaFileKind Kind);
