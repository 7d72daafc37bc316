/*
 * Immutable record describing the outcome of importing one media file: where it came from and
 * went, its kind, status, capture time with the source of that time, size, and an optional backup
 * outcome.
 */
namespace Ralrivo.Storage.Models;

public sealed record ImportFileResult
{
    public required string SourcePath { get; init; }

    public required string DestinationPath { get; init; }

    public required string DestinationFilePath { get; init; }

    public required string FileName { get; init; }

    public required MediaFileKind Kind { get; init; }

    public required ImportFileStatus Status { get; init; }

    public required DateTime CaptureTime { get; init; }

    public required CaptureTimeSource CaptureTimeSource { get; init; }

    public required long Size { get; init; }

    public required string Message { get; init; }

    /// <summary>
    /// The backup fields are optional; an empty path and a null BackupStatus mean the result
    /// carries no backup outcome.
    /// </summary>
    public string BackupFilePath { get; init; } = string.Empty;

    public ImportFileStatus? BackupStatus { get; init; }

    public string BackupMessage { get; init; } = string.Empty;
}
