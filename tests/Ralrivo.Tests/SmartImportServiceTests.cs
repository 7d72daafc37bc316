using Ralrivo.Storage.Integration;
using Ralrivo.Storage.Models;
using Ralrivo.Storage.Services;

namespace Ralrivo.Tests;

public class SmartImportServiceTests
{
    private static readonly DateTime May1 = new(2024, 5, 1, 10, 0, 0);
    private static readonly DateTime May2 = new(2024, 5, 2, 11, 0, 0);

    [Fact]
    public async Task ImportsTwoSourcesIntoDatedFoldersWithBackupsCompanionsAndTheQueue()
    {
        using var temp = new TempFolder();
        var request = MakeSources(temp) with { CreateProxy = true };
        var hootHoot = new FakeHootHoot();
        var reports = new List<SmartImportProgress>();

        var result = await new SmartImportService(new MediaMetadataReader(), new FakeLightroom(), hootHoot, new FakeLightroom())
            .ImportAsync(request, new SyncProgress<SmartImportProgress>(reports.Add));

        Assert.Equal((4, 4, 0, 1, 5), (result.Files.Count, result.CopiedCount, result.FailedCount, result.CompanionCopiedCount, result.BackupCopiedCount));
        Assert.Equal(
            [(temp.Combine("card1"), 2, 0, 0), (temp.Combine("card2"), 0, 1, 1)],
            result.SourceMediaSummaries.Select(summary => (summary.SourceRootPath, summary.PhotoCount, summary.VideoCount, summary.AudioCount)));
        string[] expected =
        [
            "photos/2024-05-01 Trip/IMG_0001.JPG", "photos/2024-05-01 Trip/IMG_0001.XMP", "photos/2024-05-02 Trip/IMG_0002.JPG",
            "videos/2024-05-01 Trip/C0001.MP4", "videos/2024-05-01 Trip/REC01.WAV"
        ];
        Assert.Equal(expected, Listing(temp, "photos", "videos"));
        Assert.Equal(expected, Listing(temp, "photo-backup", "video-backup").Select(path => path.Replace("-backup", "s")));
        Assert.Equal(File.ReadAllBytes(temp.Combine("card1", "DCIM", "100TEST", "IMG_0001.JPG")), File.ReadAllBytes(temp.Combine("photo-backup", "2024-05-01 Trip", "IMG_0001.JPG")));
        Assert.Equal(temp.Combine("photos", "2024-05-01 Trip", "IMG_0001.XMP"), Assert.Single(result.CompanionFiles).DestinationFilePath);
        Assert.Equal(temp.Combine("videos", "2024-05-01 Trip"), Assert.Single(hootHoot.Commands).MediaPath);
        Assert.Equal(PostImportTaskStatus.Submitted, Assert.Single(result.PostImportTasks).Status);
        Assert.Equal(
            [SmartImportPhase.ScanningSource, SmartImportPhase.ReadingCaptureDates, SmartImportPhase.CheckingWorkspaceSpace, SmartImportPhase.SearchingExistingFolder,
             SmartImportPhase.DestinationFolderResolved, SmartImportPhase.Importing, SmartImportPhase.CheckingBackup, SmartImportPhase.ImportingBackup,
             SmartImportPhase.FileProcessed, SmartImportPhase.RunningPostImportQueue, SmartImportPhase.Completed],
            reports.Select(report => report.Phase).Distinct());
        Assert.Equal((4, 4, 5), (reports[^1].CopiedCount, reports[^1].Processed, reports[^1].BackupCopiedCount));
    }

    [Fact]
    public async Task ASecondImportFindsTheFilesAndReusesTheDateFoldersMadeUnderAnotherLayout()
    {
        using var temp = new TempFolder();
        var request = MakeSources(temp);
        var service = new SmartImportService(new MediaMetadataReader());
        await service.ImportAsync(request);
        var reports = new List<SmartImportProgress>();

        var again = await service.ImportAsync(
            request with { FolderNamingPreset = FolderNamingPreset.CopyAndShootDate, ImportDate = new DateTime(2024, 7, 1) },
            new SyncProgress<SmartImportProgress>(reports.Add));

        Assert.All(again.Files.Concat(again.CompanionFiles), file => Assert.Equal((ImportFileStatus.AlreadyExists, ImportFileStatus.AlreadyExists), (file.Status, file.BackupStatus)));
        Assert.Equal(["2024-05-01 Trip", "2024-05-02 Trip"], Directory.GetDirectories(temp.Combine("photos")).Select(Path.GetFileName).Order());
        Assert.All(
            reports.Where(report => report.Phase == SmartImportPhase.DestinationFolderResolved),
            report => Assert.Equal((true, true), (report.ExistingFolderFound, report.UsedPreviousDateFolder)));
    }

    [Fact]
    public async Task ANameClashWithADifferentFileKeepsBoth()
    {
        using var temp = new TempFolder();
        var request = MakeSources(temp);
        var other = TestMedia.WriteFile(temp.Combine("photos", "2024-05-01 Trip", "IMG_0001.JPG"), "another picture");

        var result = await new SmartImportService(new MediaMetadataReader()).ImportAsync(request);

        var moved = result.Files.Single(file => file.SourcePath.EndsWith("IMG_0001.JPG"));
        Assert.Equal((ImportFileStatus.Copied, "IMG_0001 (2).JPG"), (moved.Status, moved.FileName));
        Assert.Equal("another picture", File.ReadAllText(other));
        Assert.Equal("IMG_0001 (2).XMP", Assert.Single(result.CompanionFiles).FileName);
        Assert.True(File.Exists(temp.Combine("photo-backup", "2024-05-01 Trip", "IMG_0001 (2).JPG")));
    }

    /// <summary>
    /// A sparse file claims far more bytes than any test volume has free, without using them.
    /// </summary>
    [Fact]
    public async Task AWorkspaceWithoutRoomStopsTheImportBeforeCopying()
    {
        using var temp = new TempFolder();
        var request = MakeSources(temp);
        const long huge = 15L << 40;
        using (var stream = File.Create(temp.Combine("card2", "BIG.WAV"))) stream.SetLength(huge);
        // Should the check ever let the import through, it stops at once instead of filling the disk.
        using var cancellation = new CancellationTokenSource();
        var progress = new SyncProgress<SmartImportProgress>(report => { if (report.Phase == SmartImportPhase.Importing) cancellation.Cancel(); });

        var error = await Assert.ThrowsAsync<InsufficientWorkspaceSpaceException>(() => new SmartImportService(new MediaMetadataReader()).ImportAsync(request, progress, cancellation.Token));

        Assert.Equal((request.VideoWorkspacePath, MediaFileKind.Video), (error.WorkspacePath, error.WorkspaceKind));
        Assert.True(error.RequiredBytes > huge && error.MissingBytes > 0);
        Assert.False(Directory.Exists(request.PhotoWorkspacePath) || Directory.Exists(request.VideoWorkspacePath));
    }

    [Fact]
    public async Task CancellingStopsBetweenFilesAndLeavesNoPartialFile()
    {
        using var temp = new TempFolder();
        var request = MakeSources(temp);
        using var cancellation = new CancellationTokenSource();
        var progress = new SyncProgress<SmartImportProgress>(report =>
        {
            if (report is { Phase: SmartImportPhase.Importing, Processed: 1 }) cancellation.Cancel();
        });

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new SmartImportService(new MediaMetadataReader()).ImportAsync(request, progress, cancellation.Token));

        Assert.Equal(["photos/2024-05-01 Trip/IMG_0001.JPG", "photos/2024-05-01 Trip/IMG_0001.XMP"], Listing(temp, "photos", "videos"));
    }

    /// <summary>
    /// Card 1 holds two photos (one with an XMP sidecar and a file that belongs to nothing); card 2
    /// a video and an audio recording whose capture time is their file time.
    /// </summary>
    private static SmartImportRequest MakeSources(TempFolder temp)
    {
        TestMedia.WriteJpeg(temp.Combine("card1", "DCIM", "100TEST", "IMG_0001.JPG"), May1);
        TestMedia.WriteFile(temp.Combine("card1", "DCIM", "100TEST", "IMG_0001.XMP"), "<x:xmpmeta/>");
        TestMedia.WriteJpeg(temp.Combine("card1", "DCIM", "100TEST", "IMG_0002.JPG"), May2, model: "Second");
        TestMedia.WriteFile(temp.Combine("card1", "MISC", "index.dat"), "index");
        TestMedia.WriteFile(temp.Combine("card2", "PRIVATE", "C0001.MP4"), "not really a movie", May1);
        TestMedia.WriteFile(temp.Combine("card2", "REC01.WAV"), "RIFF", May1);
        return new SmartImportRequest
        {
            SourceRootPaths = [temp.Combine("card1"), temp.Combine("card2")],
            PhotoWorkspacePath = temp.Combine("photos"),
            VideoWorkspacePath = temp.Combine("videos"),
            PhotoBackupPath = temp.Combine("photo-backup"),
            VideoBackupPath = temp.Combine("video-backup"),
            ImportDate = new DateTime(2024, 6, 1),
            FolderNamingPreset = FolderNamingPreset.ShootDateAndName,
            FolderCustomText = "Trip"
        };
    }

    /// <summary>
    /// Every file under the folders, hidden ones included, as sorted relative paths with '/'.
    /// </summary>
    private static string[] Listing(TempFolder temp, params string[] folders) => folders
        .Where(folder => Directory.Exists(temp.Combine(folder)))
        .SelectMany(folder => Directory.EnumerateFiles(temp.Combine(folder), "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
        .Select(path => Path.GetRelativePath(temp.Path, path).Replace('\\', '/'))
        .Order(StringComparer.Ordinal)
        .ToArray();
}

/// <summary>
/// Reports at once on the reporting thread, unlike Progress&lt;T&gt;.
/// </summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
