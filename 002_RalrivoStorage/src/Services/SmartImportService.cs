using System.Diagnostics;
using Ralrivo.Storage.Integration;
using Ralrivo.Storage.Integration.Lightroom;
using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

/// <summary>
/// Copies the media of one or more source roots into dated folders of the photo workspace (photos)
/// and the video workspace (videos and audio), mirrors each copy into the matching backup, and then
/// runs the post-import queue. The Lightroom and HootHoot services that are not passed in are the
/// library's own.
/// </summary>
public sealed class SmartImportService(
    IMediaMetadataReader metadataReader,
    ILightroomPreviewService? lightroomPreviews = null,
    IHootHootLauncher? hootHootLauncher = null,
    ILightroomExportService? lightroomExports = null,
    IRalrivoCloudCatalogService? cloudCatalogs = null) : ISmartImportService
{
    private const int CopyBufferSize = 1024 * 1024;

    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// The work runs off the caller's thread, so scanning and copying never block a UI thread.
    /// </summary>
    public Task<SmartImportResult> ImportAsync(SmartImportRequest request, IProgress<SmartImportProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return Task.Run(() => ImportCoreAsync(request, progress, cancellationToken), cancellationToken);
    }

    private async Task<SmartImportResult> ImportCoreAsync(SmartImportRequest request, IProgress<SmartImportProgress>? progress, CancellationToken cancellationToken)
    {
        var startedAt = DateTime.Now;
        // Format refuses invalid settings, so nothing is copied under a name that can't be made.
        var namingError = FolderNaming.GetError(request.FolderNamingPreset, request.FolderCustomText);
        if (namingError != FolderNamingError.None)
            throw new ArgumentException($"The folder naming settings are not valid ({namingError}).", nameof(request));

        var (media, summaries) = ScanSources(request, progress, cancellationToken);
        var files = ReadCaptureDates(media, progress, cancellationToken);
        var folders = new Dictionary<(MediaFileKind Workspace, DateTime ShootDate), ResolvedFolder>();
        CheckWorkspaceSpace(request, files, folders, progress, cancellationToken);

        var results = new List<ImportFileResult>();
        var companions = new List<ImportFileResult>();
        var totalBytes = files.Sum(file => file.Source.Size);
        long handledBytes = 0;
        var clock = Stopwatch.StartNew();
        for (var index = 0; index < files.Count; index++)
        {
            // Cancellation is honoured between files; a copy under way removes its partial file.
            cancellationToken.ThrowIfCancellationRequested();
            var file = files[index];
            var (mediaResult, companionResults) = await ImportFileAsync(request, file, index, files.Count, folders, progress, cancellationToken);
            results.Add(mediaResult);
            companions.AddRange(companionResults);
            handledBytes += file.Source.Size;
            // The estimate scales the time taken so far by the bytes still to go; it stays unknown
            // until some bytes have been handled.
            TimeSpan? remaining = handledBytes > 0 && clock.Elapsed > TimeSpan.Zero
                ? TimeSpan.FromTicks((long)(clock.Elapsed.Ticks * ((double)(totalBytes - handledBytes) / handledBytes)))
                : null;
            progress?.Report(Counts(new(SmartImportPhase.FileProcessed, index + 1, files.Count, mediaResult.FileName), results, companions, startedAt) with
            {
                WorkspacePath = WorkspacePath(request, file.Metadata.Kind),
                WorkspaceKind = file.Metadata.Kind,
                DestinationPath = mediaResult.DestinationPath,
                EstimatedRemaining = remaining
            });
        }

        var result = new SmartImportResult
        {
            StartedAt = startedAt,
            CompletedAt = DateTime.Now,
            Files = results,
            CompanionFiles = companions,
            SourceMediaSummaries = summaries
        };

        var queue = await new PostImportQueueRunner(
                lightroomPreviews ?? new LightroomPreviewService(cloudCatalogs),
                hootHootLauncher ?? new HootHootLauncher(),
                lightroomExports ?? new LightroomExportService(),
                cloudCatalogs)
            .RunAsync(request, result, progress, cancellationToken);
        result = result with
        {
            LightroomCatalogs = queue.Catalogs,
            LightroomPreviews = queue.Previews,
            PostImportTasks = queue.Tasks,
            CompletedAt = DateTime.Now
        };

        progress?.Report(Counts(new(SmartImportPhase.Completed, files.Count, files.Count, string.Empty), results, companions, startedAt) with
        {
            PostImportTasks = queue.Tasks,
            SourceMediaSummaries = summaries,
            SourceScanComplete = true
        });
        return result;
    }

    /// <summary>
    /// Walks each source root (SourceRootPaths, else SourceRootPath) in full, skipping hidden and
    /// system files. Files that are not media count as companions of the media file beside them
    /// whose name they start with, such as IMG_0001.XMP or IMG_0001.CR3.xmp beside IMG_0001.CR3;
    /// other files are left on the card.
    /// </summary>
    private static (List<SourceMedia> Media, IReadOnlyList<SourceMediaSummary> Summaries) ScanSources(
        SmartImportRequest request, IProgress<SmartImportProgress>? progress, CancellationToken cancellationToken)
    {
        var roots = (request.SourceRootPaths.Count > 0 ? request.SourceRootPaths : [request.SourceRootPath])
            .Where(root => !string.IsNullOrWhiteSpace(root))
            .Distinct(PathComparer)
            .ToArray();
        if (roots.Length == 0)
            throw new ArgumentException("No source folder was given.", nameof(request));

        var media = new List<SourceMedia>();
        var summaries = new List<SourceMediaSummary>();
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
        foreach (var root in roots)
        {
            progress?.Report(Totals(new(SmartImportPhase.ScanningSource, 0, 0, string.Empty), media, summaries) with
            {
                SourceRootPath = root,
                SourceScanComplete = false
            });
            var files = new DirectoryInfo(root).EnumerateFiles("*", options)
                .OrderBy(file => file.FullName, StringComparer.Ordinal)
                .ToArray();
            var found = new List<SourceMedia>();
            var others = new List<FileInfo>();
            foreach (var file in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (MediaFileClassifier.TryGetKind(file.FullName, out var kind))
                    found.Add(new SourceMedia(file.FullName, kind, file.Length, []));
                else
                    others.Add(file);
            }

            // Keyed by folder and name without extension; the first media file of a name owns it.
            var owners = new Dictionary<string, SourceMedia>(PathComparer);
            foreach (var candidate in found)
                owners.TryAdd(Path.Combine(Path.GetDirectoryName(candidate.Path)!, Path.GetFileNameWithoutExtension(candidate.Path)), candidate);
            foreach (var other in others)
            {
                var owner = FindOwner(other.FullName, owners);
                owner?.Companions.Add(new SourceCompanion(other.FullName, other.Length));
            }

            media.AddRange(found);
            summaries.Add(new SourceMediaSummary(
                root,
                found.Count(file => file.Kind == MediaFileKind.Photo),
                found.Count(file => file.Kind == MediaFileKind.Video),
                found.Where(file => file.Kind == MediaFileKind.Photo).Sum(file => file.Size),
                found.Where(file => file.Kind == MediaFileKind.Video).Sum(file => file.Size))
            {
                AudioCount = found.Count(file => file.Kind == MediaFileKind.Audio),
                AudioBytes = found.Where(file => file.Kind == MediaFileKind.Audio).Sum(file => file.Size)
            });
            progress?.Report(Totals(new(SmartImportPhase.ScanningSource, 0, media.Count, string.Empty), media, summaries) with
            {
                SourceRootPath = root,
                SourceScanComplete = summaries.Count == roots.Length
            });
        }

        return (media, summaries);
    }

    /// <summary>
    /// Tries each part of the name before a dot, shortest first: "IMG_0001.CR3.xmp" looks for
    /// IMG_0001, then IMG_0001.CR3.
    /// </summary>
    private static SourceMedia? FindOwner(string path, Dictionary<string, SourceMedia> owners)
    {
        var folder = Path.GetDirectoryName(path)!;
        var name = Path.GetFileName(path);
        for (var dot = name.IndexOf('.', 1); dot > 0; dot = name.IndexOf('.', dot + 1))
        {
            if (owners.TryGetValue(Path.Combine(folder, name[..dot]), out var owner)) return owner;
        }

        return null;
    }

    private List<PlannedFile> ReadCaptureDates(List<SourceMedia> media, IProgress<SmartImportProgress>? progress, CancellationToken cancellationToken)
    {
        var planned = new List<PlannedFile>(media.Count);
        for (var index = 0; index < media.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = media[index];
            progress?.Report(new SmartImportProgress(SmartImportPhase.ReadingCaptureDates, index, media.Count, Path.GetFileName(source.Path)));
            MediaFileMetadata metadata;
            string? error = null;
            try
            {
                metadata = metadataReader.Read(source.Path, source.Kind);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The file is still listed, and fails with this message when its turn comes.
                metadata = new MediaFileMetadata(source.Path, Path.GetFileName(source.Path), source.Size, DateTime.MinValue, CaptureTimeSource.FileSystemFallback, source.Kind);
                error = exception.Message;
            }

            planned.Add(new PlannedFile(source, metadata, error));
        }

        return planned;
    }

    /// <summary>
    /// Adds up, per volume, the bytes each workspace and backup still needs (files already there
    /// with the same name and size need none) and throws when a volume has less free space. A
    /// volume whose free space can't be read is not checked.
    /// </summary>
    private static void CheckWorkspaceSpace(
        SmartImportRequest request,
        List<PlannedFile> files,
        Dictionary<(MediaFileKind Workspace, DateTime ShootDate), ResolvedFolder> folders,
        IProgress<SmartImportProgress>? progress,
        CancellationToken cancellationToken)
    {
        var needs = new List<(string Path, MediaFileKind Kind, long Bytes)>();
        foreach (var kind in new[] { MediaFileKind.Photo, MediaFileKind.Video })
        {
            var ofKind = files.Where(file => file.Error is null && WorkspaceKind(file.Metadata.Kind) == kind).ToArray();
            if (ofKind.Length == 0) continue;
            long workspaceBytes = 0, backupBytes = 0;
            var backupPath = BackupPath(request, kind);
            foreach (var file in ofKind)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var folder = ResolveFolder(request, kind, file.Metadata.CaptureTime.Date, folders);
                foreach (var (name, size) in file.Source.Companions.Select(c => (Path.GetFileName(c.Path), c.Size)).Prepend((file.Metadata.FileName, file.Source.Size)))
                {
                    if (!HasSameSizeFile(Path.Combine(folder.Path, name), size)) workspaceBytes += size;
                    if (backupPath.Length > 0 && !HasSameSizeFile(Path.Combine(backupPath, folder.Name, name), size)) backupBytes += size;
                }
            }

            needs.Add((WorkspacePath(request, kind), kind, workspaceBytes));
            if (backupPath.Length > 0) needs.Add((backupPath, kind, backupBytes));
        }

        var requiredByVolume = new Dictionary<string, long>(PathComparer);
        foreach (var (path, kind, bytes) in needs)
        {
            progress?.Report(new SmartImportProgress(SmartImportPhase.CheckingWorkspaceSpace, 0, files.Count, string.Empty)
            {
                WorkspacePath = path,
                WorkspaceKind = kind
            });
            if (InspectSpace(path) is not { AvailableBytes: { } available } info) continue;
            var volume = string.IsNullOrEmpty(info.RootPath) ? path : info.RootPath;
            var required = requiredByVolume.GetValueOrDefault(volume) + bytes;
            requiredByVolume[volume] = required;
            if (required > available)
                throw new InsufficientWorkspaceSpaceException(path, kind, required, available);
        }
    }

    /// <summary>
    /// Free space is unknown when the inspector can't tell (or is not available on this system).
    /// </summary>
    private static WorkspaceStorageInfo? InspectSpace(string path)
    {
        try
        {
            return WorkspaceStorageInspector.TryInspect(path);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static bool HasSameSizeFile(string path, long size)
    {
        var info = new FileInfo(path);
        return info.Exists && info.Length == size;
    }

    /// <summary>
    /// The folder for a shoot date is the workspace folder an earlier import made for that date,
    /// whatever layout named it (the one named as the settings would name it now comes first), or
    /// else a new folder named by the current settings. The result is kept, so each date is looked
    /// up once per import; the folder itself is made when its first file is copied.
    /// </summary>
    private static ResolvedFolder ResolveFolder(
        SmartImportRequest request,
        MediaFileKind workspace,
        DateTime shootDate,
        Dictionary<(MediaFileKind Workspace, DateTime ShootDate), ResolvedFolder> folders)
    {
        if (folders.TryGetValue((workspace, shootDate), out var resolved)) return resolved;

        var root = WorkspacePath(request, workspace);
        var newName = FolderNaming.Format(request.FolderNamingPreset, request.FolderCustomText, request.ImportDate.Date, shootDate);
        var existing = Directory.Exists(root)
            ? new DirectoryInfo(root).EnumerateDirectories()
                .Where(directory => FolderNaming.ReadShootDate(directory.Name) == shootDate)
                .Select(directory => directory.Name)
                .OrderBy(name => PathComparer.Equals(name, newName) ? 0 : 1)
                .ThenBy(name => name, StringComparer.Ordinal)
                .FirstOrDefault()
            : null;
        resolved = existing is null
            ? new ResolvedFolder(Path.Combine(root, newName), newName, false, false)
            : new ResolvedFolder(Path.Combine(root, existing), existing, true, !PathComparer.Equals(existing, newName));
        folders[(workspace, shootDate)] = resolved;
        return resolved;
    }

    private static async Task<(ImportFileResult Media, List<ImportFileResult> Companions)> ImportFileAsync(
        SmartImportRequest request,
        PlannedFile file,
        int index,
        int total,
        Dictionary<(MediaFileKind Workspace, DateTime ShootDate), ResolvedFolder> folders,
        IProgress<SmartImportProgress>? progress,
        CancellationToken cancellationToken)
    {
        var metadata = file.Metadata;
        var workspace = WorkspaceKind(metadata.Kind);
        var workspacePath = WorkspacePath(request, workspace);
        var companions = new List<ImportFileResult>();
        var failed = new ImportFileResult
        {
            SourcePath = file.Source.Path,
            DestinationPath = string.Empty,
            DestinationFilePath = string.Empty,
            FileName = metadata.FileName,
            Kind = metadata.Kind,
            Status = ImportFileStatus.Failed,
            CaptureTime = metadata.CaptureTime,
            CaptureTimeSource = metadata.CaptureTimeSource,
            Size = file.Source.Size,
            Message = file.Error ?? string.Empty
        };
        if (file.Error is not null) return (failed, companions);

        var step = new SmartImportProgress(SmartImportPhase.SearchingExistingFolder, index, total, metadata.FileName)
        {
            WorkspacePath = workspacePath,
            WorkspaceKind = metadata.Kind
        };
        progress?.Report(step);
        ResolvedFolder folder;
        try
        {
            folder = ResolveFolder(request, workspace, metadata.CaptureTime.Date, folders);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return (failed with { Message = exception.Message }, companions);
        }

        progress?.Report(step with
        {
            Phase = SmartImportPhase.DestinationFolderResolved,
            DestinationPath = folder.Path,
            ExistingFolderFound = folder.Existed,
            UsedPreviousDateFolder = folder.UsedPreviousDateFolder
        });

        progress?.Report(step with { Phase = SmartImportPhase.Importing, DestinationPath = folder.Path });
        var backupRoot = BackupPath(request, workspace);
        var media = await PlaceAsync(file.Source.Path, folder.Path, metadata.FileName, cancellationToken);
        var result = failed with
        {
            DestinationPath = folder.Path,
            DestinationFilePath = media.Path ?? string.Empty,
            FileName = media.Path is null ? metadata.FileName : Path.GetFileName(media.Path),
            Status = media.Status,
            Message = media.Message
        };
        result = await BackupAsync(result, backupRoot, folder.Name, step, progress, cancellationToken);

        // Companions follow their media file, renamed with it when a clash gave it another name.
        var sourceStem = Path.GetFileNameWithoutExtension(metadata.FileName);
        var stem = Path.GetFileNameWithoutExtension(result.FileName);
        foreach (var companion in file.Source.Companions)
        {
            var name = stem + Path.GetFileName(companion.Path)[sourceStem.Length..];
            var placed = await PlaceAsync(companion.Path, folder.Path, name, cancellationToken);
            var companionResult = result with
            {
                SourcePath = companion.Path,
                DestinationFilePath = placed.Path ?? string.Empty,
                FileName = placed.Path is null ? name : Path.GetFileName(placed.Path),
                Kind = MediaFileKind.Other,
                Status = placed.Status,
                Size = companion.Size,
                Message = placed.Message,
                BackupFilePath = string.Empty,
                BackupStatus = null,
                BackupMessage = string.Empty
            };
            companions.Add(await BackupAsync(companionResult, backupRoot, folder.Name, step, progress, cancellationToken));
        }

        return (result, companions);
    }

    /// <summary>
    /// The backup holds the workspace copy's relative path (date folder and file name), so
    /// BackupVerificationService can compare the two; it is copied from the source. A file whose
    /// workspace copy failed gets no backup.
    /// </summary>
    private static async Task<ImportFileResult> BackupAsync(
        ImportFileResult result,
        string backupRoot,
        string folderName,
        SmartImportProgress step,
        IProgress<SmartImportProgress>? progress,
        CancellationToken cancellationToken)
    {
        if (backupRoot.Length == 0 || result.Status == ImportFileStatus.Failed) return result;

        var backupFolder = Path.Combine(backupRoot, folderName);
        progress?.Report(step with { Phase = SmartImportPhase.CheckingBackup, CurrentFile = result.FileName, DestinationPath = backupFolder });
        progress?.Report(step with { Phase = SmartImportPhase.ImportingBackup, CurrentFile = result.FileName, DestinationPath = backupFolder });
        var backup = await PlaceAsync(result.SourcePath, backupFolder, result.FileName, cancellationToken);
        return result with
        {
            BackupFilePath = backup.Path ?? string.Empty,
            BackupStatus = backup.Status,
            BackupMessage = backup.Message
        };
    }

    /// <summary>
    /// Puts the source into the folder under the wanted name. An identical file already there is
    /// left alone (AlreadyExists); a different one is never overwritten: the copy then takes the
    /// first free name of "name (2).ext", "name (3).ext" and so on, and a later import finds it
    /// there again. Failures other than cancellation come back as Failed with their message.
    /// </summary>
    private static async Task<Placement> PlaceAsync(string sourcePath, string folder, string name, CancellationToken cancellationToken)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var stem = Path.GetFileNameWithoutExtension(name);
            var extension = Path.GetExtension(name);
            for (var attempt = 1; ; attempt++)
            {
                var candidate = Path.Combine(folder, attempt == 1 ? name : $"{stem} ({attempt}){extension}");
                if (File.Exists(candidate))
                {
                    if (await FileComparison.HaveSameContentAsync(sourcePath, candidate, cancellationToken))
                        return new Placement(candidate, ImportFileStatus.AlreadyExists, string.Empty);
                    continue;
                }

                if (!await CopyAsync(sourcePath, candidate, cancellationToken)) continue;
                return new Placement(
                    candidate,
                    ImportFileStatus.Copied,
                    attempt == 1 ? string.Empty : $"A different file named {name} was already there; this one was kept as {Path.GetFileName(candidate)}.");
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new Placement(null, ImportFileStatus.Failed, exception.Message);
        }
    }

    /// <summary>
    /// Copies into a hidden temporary file beside the target and moves it into place only when
    /// complete, so a failure or cancellation leaves no partial file under the real name. Returns
    /// false when the target name was taken meanwhile.
    /// </summary>
    private static async Task<bool> CopyAsync(string sourcePath, string targetPath, CancellationToken cancellationToken)
    {
        var temporary = Path.Combine(Path.GetDirectoryName(targetPath)!, $".{Path.GetFileName(targetPath)}.{Guid.NewGuid():N}.partial");
        try
        {
            await using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, CopyBufferSize, FileOptions.Asynchronous | FileOptions.SequentialScan))
            await using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, CopyBufferSize, FileOptions.Asynchronous))
            {
                await source.CopyToAsync(target, CopyBufferSize, cancellationToken);
            }

            File.SetLastWriteTimeUtc(temporary, File.GetLastWriteTimeUtc(sourcePath));
            if (File.Exists(targetPath)) return false;
            File.Move(temporary, targetPath);
            return true;
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static SmartImportProgress Totals(SmartImportProgress progress, List<SourceMedia> media, List<SourceMediaSummary> summaries) => progress with
    {
        SourceMediaSummaries = summaries.ToArray(),
        SourcePhotoCount = media.Count(file => file.Kind == MediaFileKind.Photo),
        SourceVideoCount = media.Count(file => file.Kind == MediaFileKind.Video),
        SourceAudioCount = media.Count(file => file.Kind == MediaFileKind.Audio),
        SourcePhotoBytes = media.Where(file => file.Kind == MediaFileKind.Photo).Sum(file => file.Size),
        SourceVideoBytes = media.Where(file => file.Kind == MediaFileKind.Video).Sum(file => file.Size),
        SourceAudioBytes = media.Where(file => file.Kind == MediaFileKind.Audio).Sum(file => file.Size)
    };

    /// <summary>
    /// The running counts are read from a result over the files so far, so they follow the same
    /// rules as the final SmartImportResult.
    /// </summary>
    private static SmartImportProgress Counts(SmartImportProgress progress, List<ImportFileResult> files, List<ImportFileResult> companions, DateTime startedAt)
    {
        var sofar = new SmartImportResult { StartedAt = startedAt, CompletedAt = DateTime.Now, Files = files, CompanionFiles = companions };
        return progress with
        {
            CopiedCount = sofar.CopiedCount,
            ExistingCount = sofar.ExistingCount,
            FailedCount = sofar.FailedCount,
            CopiedBytes = sofar.CopiedBytes,
            BackupCopiedCount = sofar.BackupCopiedCount,
            BackupExistingCount = sofar.BackupExistingCount,
            BackupFailedCount = sofar.BackupFailedCount,
            BackupCopiedBytes = sofar.BackupCopiedBytes
        };
    }

    /// <summary>
    /// Photos use the photo workspace; videos and audio share the video workspace.
    /// </summary>
    private static MediaFileKind WorkspaceKind(MediaFileKind kind) => kind == MediaFileKind.Photo ? MediaFileKind.Photo : MediaFileKind.Video;

    private static string WorkspacePath(SmartImportRequest request, MediaFileKind kind)
        => WorkspaceKind(kind) == MediaFileKind.Photo ? request.PhotoWorkspacePath : request.VideoWorkspacePath;

    private static string BackupPath(SmartImportRequest request, MediaFileKind kind)
        => (WorkspaceKind(kind) == MediaFileKind.Photo ? request.PhotoBackupPath : request.VideoBackupPath).Trim();

    private sealed record SourceMedia(string Path, MediaFileKind Kind, long Size, List<SourceCompanion> Companions);

    private sealed record SourceCompanion(string Path, long Size);

    private sealed record PlannedFile(SourceMedia Source, MediaFileMetadata Metadata, string? Error);

    private sealed record ResolvedFolder(string Path, string Name, bool Existed, bool UsedPreviousDateFolder);

    private sealed record Placement(string? Path, ImportFileStatus Status, string Message);
}
