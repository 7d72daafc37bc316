using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

/// <summary>
/// Compares, per pair, the media files of the pair's kind under the workspace with those under
/// the backup, matched by relative path: missing or extra files, then size, then content byte for
/// byte. Hidden files and the Lightroom catalog and temporary folders inside the date folders are
/// not media and are left out. A folder that does not exist counts as empty.
/// </summary>
public sealed class BackupVerificationService : IBackupVerificationService
{
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    public Task<BackupVerificationResult> VerifyAsync(BackupVerificationRequest request, IProgress<BackupVerificationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.Run(() => VerifyCoreAsync(request, progress, cancellationToken), cancellationToken);
    }

    private static async Task<BackupVerificationResult> VerifyCoreAsync(BackupVerificationRequest request, IProgress<BackupVerificationProgress>? progress, CancellationToken cancellationToken)
    {
        var listed = request.Pairs
            .Select(pair => (Pair: pair, Workspace: ListFiles(pair.WorkspacePath, pair.Kind, cancellationToken), Backup: ListFiles(pair.BackupPath, pair.Kind, cancellationToken)))
            .ToArray();
        var total = listed.Sum(item => item.Workspace.Keys.Union(item.Backup.Keys, PathComparer).Count());
        var differences = new List<BackupFileDifference>();
        var processed = 0;
        var matched = 0;

        foreach (var (pair, workspace, backup) in listed)
        {
            foreach (var relativePath in workspace.Keys.Union(backup.Keys, PathComparer).OrderBy(path => path, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new BackupVerificationProgress(processed, total, pair.Kind, relativePath));
                var workspaceFile = workspace.GetValueOrDefault(relativePath) ?? Path.Combine(pair.WorkspacePath, relativePath);
                var backupFile = backup.GetValueOrDefault(relativePath) ?? Path.Combine(pair.BackupPath, relativePath);
                var difference = await CompareAsync(workspace.ContainsKey(relativePath), backup.ContainsKey(relativePath), workspaceFile, backupFile, cancellationToken);
                if (difference is null)
                    matched++;
                else
                    differences.Add(new BackupFileDifference
                    {
                        Kind = pair.Kind,
                        DifferenceKind = difference.Value.Kind,
                        RelativePath = relativePath,
                        WorkspaceFilePath = workspaceFile,
                        BackupFilePath = backupFile,
                        Message = difference.Value.Message
                    });
                processed++;
            }
        }

        progress?.Report(new BackupVerificationProgress(processed, total, listed.LastOrDefault().Pair?.Kind ?? MediaFileKind.Other, string.Empty));
        return new BackupVerificationResult
        {
            WorkspaceFileCount = listed.Sum(item => item.Workspace.Count),
            BackupFileCount = listed.Sum(item => item.Backup.Count),
            MatchedFileCount = matched,
            Differences = differences
        };
    }

    private static async Task<(BackupDifferenceKind Kind, string Message)?> CompareAsync(
        bool inWorkspace, bool inBackup, string workspaceFile, string backupFile, CancellationToken cancellationToken)
    {
        if (!inBackup) return (BackupDifferenceKind.MissingFromBackup, "The file is missing from the backup.");
        if (!inWorkspace) return (BackupDifferenceKind.ExtraInBackup, "The backup holds a file the workspace does not have.");
        try
        {
            var workspaceLength = new FileInfo(workspaceFile).Length;
            var backupLength = new FileInfo(backupFile).Length;
            if (workspaceLength != backupLength)
                return (BackupDifferenceKind.SizeMismatch, $"The workspace file has {workspaceLength} bytes, the backup {backupLength}.");
            return await FileComparison.HaveSameContentAsync(workspaceFile, backupFile, cancellationToken)
                ? null
                : (BackupDifferenceKind.ContentMismatch, "The files have the same size but different content.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return (BackupDifferenceKind.ReadError, exception.Message);
        }
    }

    /// <summary>
    /// Relative path to full path of every media file of the kind under the folder.
    /// </summary>
    private static Dictionary<string, string> ListFiles(string root, MediaFileKind kind, CancellationToken cancellationToken)
    {
        var files = new Dictionary<string, string>(PathComparer);
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return files;

        var pending = new Stack<string>([root]);
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = pending.Pop();
            var options = new EnumerationOptions { IgnoreInaccessible = true };
            foreach (var file in Directory.EnumerateFiles(directory, "*", options))
            {
                if (MediaFileClassifier.TryGetKind(file, out var fileKind) && fileKind == kind)
                    files[Path.GetRelativePath(root, file)] = file;
            }

            foreach (var child in Directory.EnumerateDirectories(directory, "*", options))
            {
                if (!IsSkippedFolder(Path.GetFileName(child))) pending.Push(child);
            }
        }

        return files;
    }

    /// <summary>
    /// The same folders LightroomFolderScanner leaves out: the catalog, its previews and data, and
    /// Ralrivo's temporary folder.
    /// </summary>
    private static bool IsSkippedFolder(string name)
        => name.Equals("Lightroom Catalog", StringComparison.OrdinalIgnoreCase)
            || name.Equals("Ralrivo Temp", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".lrdata", StringComparison.OrdinalIgnoreCase)
            || name.EndsWith(".lrcat-data", StringComparison.OrdinalIgnoreCase);
}
