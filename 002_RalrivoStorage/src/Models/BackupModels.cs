/*
 * Data passed out of a backup check: progress counts per file, one record per file that differs
 * between workspace and backup, and a summary holding counts and those differences.
 */
namespace Ralrivo.Storage.Models;

public sealed record BackupVerificationProgress(
    int Processed,
    int Total,
    MediaFileKind Kind,
    string RelativePath);

public sealed record BackupFileDifference
{
    public required MediaFileKind Kind { get; init; }

    public required BackupDifferenceKind DifferenceKind { get; init; }

    public required string RelativePath { get; init; }

    public required string WorkspaceFilePath { get; init; }

    public required string BackupFilePath { get; init; }

    public required string Message { get; init; }
}

public sealed record BackupVerificationResult
{
    public required int WorkspaceFileCount { get; init; }

    public required int BackupFileCount { get; init; }

    public required int MatchedFileCount { get; init; }

    public required IReadOnlyList<BackupFileDifference> Differences { get; init; }

    /// <summary>
    /// Only the difference list decides a match; the three counts play no part.
    /// </summary>
    public bool IsMatch => Differences.Count == 0;
}
