/*
 * Immutable progress snapshot for an import: phase, processed and total counts and the current
 * file come from the constructor, while optional details are set through init accessors, in an
 * initializer or a with-expression.
 */
namespace Ralrivo.Storage.Models;

public sealed record SmartImportProgress(
    SmartImportPhase Phase,
    int Processed,
    int Total,
    string CurrentFile)
{
    public Ralrivo.Storage.Integration.Lightroom.LightroomPreviewProgress? LightroomPreview { get; init; }

    /// <summary>
    /// Both list properties default to empty arrays, so an unset snapshot yields no items rather
    /// than null.
    /// </summary>
    public IReadOnlyList<PostImportTask> PostImportTasks { get; init; } = Array.Empty<PostImportTask>();

    /// <summary>
    /// The source counts and sizes are nullable, so a snapshot can leave them unset instead of
    /// reporting zero.
    /// </summary>
    public int? SourcePhotoCount { get; init; }

    public int? SourceVideoCount { get; init; }

    public int? SourceAudioCount { get; init; }

    public long? SourcePhotoBytes { get; init; }

    public long? SourceVideoBytes { get; init; }

    public long? SourceAudioBytes { get; init; }

    public IReadOnlyList<SourceMediaSummary> SourceMediaSummaries { get; init; } = Array.Empty<SourceMediaSummary>();

    public string SourceRootPath { get; init; } = string.Empty;

    public bool? SourceScanComplete { get; init; }

    public string WorkspacePath { get; init; } = string.Empty;

    public MediaFileKind? WorkspaceKind { get; init; }

    public string DestinationPath { get; init; } = string.Empty;

    public bool? ExistingFolderFound { get; init; }

    public bool UsedPreviousDateFolder { get; init; }

    public int CopiedCount { get; init; }

    public int ExistingCount { get; init; }

    public int FailedCount { get; init; }

    public long CopiedBytes { get; init; }

    public int BackupCopiedCount { get; init; }

    public int BackupExistingCount { get; init; }

    public int BackupFailedCount { get; init; }

    public long BackupCopiedBytes { get; init; }

    public TimeSpan? EstimatedRemaining { get; init; }

    /// <summary>
    /// Multiplying by 100d switches to double math, so large counts don't overflow int; with
    /// Processed 30 and Total 120 this gives 25. A zero or negative Total gives 0 instead of
    /// dividing by zero, and Clamp keeps overshooting counts at 100.
    /// </summary>
    public double Percent => Total > 0
        ? Math.Clamp(Processed * 100d / Total, 0, 100)
        : 0;
}
