/*
 * Summarizes one smart import run by holding per-file results for main and companion files, plus
 * Lightroom catalog, preview and post-import task outcomes, and deriving every total from those
 * lists. Optional lists default to empty arrays, so the totals work when a run sets none of them.
 * Each total re-enumerates its list every time it is read.
 */
using Ralrivo.Storage.Integration.Lightroom;

namespace Ralrivo.Storage.Models;

public sealed record SmartImportResult
{
    public required DateTime StartedAt { get; init; }

    public required DateTime CompletedAt { get; init; }

    public required IReadOnlyList<ImportFileResult> Files { get; init; }

    public IReadOnlyList<SourceMediaSummary> SourceMediaSummaries { get; init; } = Array.Empty<SourceMediaSummary>();

    public IReadOnlyList<ImportFileResult> CompanionFiles { get; init; } = Array.Empty<ImportFileResult>();

    public IReadOnlyList<LightroomCatalogResult> LightroomCatalogs { get; init; } = Array.Empty<LightroomCatalogResult>();

    public IReadOnlyList<LightroomPreviewResult> LightroomPreviews { get; init; } = Array.Empty<LightroomPreviewResult>();

    public IReadOnlyList<PostImportTask> PostImportTasks { get; init; } = Array.Empty<PostImportTask>();

    /// <summary>
    /// A failed backup moves a file out of the copied and existing counts and into FailedCount; for
    /// example, Status Copied with BackupStatus Failed counts once as failed and not as copied.
    /// </summary>
    public int CopiedCount => Files.Count(file => file.Status == ImportFileStatus.Copied && file.BackupStatus is not ImportFileStatus.Failed);

    public int ExistingCount => Files.Count(file => file.Status == ImportFileStatus.AlreadyExists && file.BackupStatus is not ImportFileStatus.Failed);

    public int FailedCount => Files.Count(file => file.Status == ImportFileStatus.Failed || file.BackupStatus is ImportFileStatus.Failed);

    /// <summary>
    /// Unlike CopiedCount, this does not check the backup status, so a copied file whose backup
    /// failed still adds its Size here.
    /// </summary>
    public long CopiedBytes => Files.Where(file => file.Status == ImportFileStatus.Copied).Sum(file => file.Size);

    /// <summary>
    /// These companion counts do not check the backup status, while CompanionFailedCount does, so a
    /// companion that was copied but whose backup failed counts in both.
    /// </summary>
    public int CompanionCopiedCount => CompanionFiles.Count(file => file.Status == ImportFileStatus.Copied);

    public int CompanionExistingCount => CompanionFiles.Count(file => file.Status == ImportFileStatus.AlreadyExists);

    public int CompanionFailedCount => CompanionFiles.Count(file => file.Status == ImportFileStatus.Failed || file.BackupStatus is ImportFileStatus.Failed);

    public long CompanionCopiedBytes => CompanionFiles.Where(file => file.Status == ImportFileStatus.Copied).Sum(file => file.Size);

    /// <summary>
    /// Backup totals combine main and companion files.
    /// </summary>
    public int BackupCopiedCount => Files.Concat(CompanionFiles).Count(file => file.BackupStatus == ImportFileStatus.Copied);

    public int BackupExistingCount => Files.Concat(CompanionFiles).Count(file => file.BackupStatus == ImportFileStatus.AlreadyExists);

    public int BackupFailedCount => Files.Concat(CompanionFiles).Count(file => file.BackupStatus == ImportFileStatus.Failed);

    public long BackupCopiedBytes => Files.Concat(CompanionFiles).Where(file => file.BackupStatus == ImportFileStatus.Copied).Sum(file => file.Size);

    /// <summary>
    /// True if anything failed: a main or companion file, including a failed backup, a failed
    /// Lightroom catalog, an unsuccessful preview, or a failed post-import task.
    /// </summary>
    public bool HasFailures => FailedCount > 0 || CompanionFailedCount > 0 || LightroomCatalogs.Any(catalog => catalog.Status == LightroomCatalogStatus.Failed) || LightroomPreviews.Any(preview => !preview.Succeeded) || PostImportTasks.Any(task => task.Status == PostImportTaskStatus.Failed);
}
