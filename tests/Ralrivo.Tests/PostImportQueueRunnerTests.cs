using Ralrivo.Storage.Integration;
using Ralrivo.Storage.Integration.Lightroom;
using Ralrivo.Storage.Models;
using Ralrivo.Storage.Services;

namespace Ralrivo.Tests;

public class PostImportQueueRunnerTests
{
    [Fact]
    public async Task AFailedPreviewTaskPausesItsChainAndResumeFinishesIt()
    {
        using var temp = new TempFolder();
        var photoFolder = temp.Combine("photos", "2024-05-07");
        var videoFolder = temp.Combine("videos", "2024-05-07");
        var catalog = new LightroomCatalogResult(Path.Combine(photoFolder, "Lightroom Catalog", "2024-05-07.lrcat"), LightroomCatalogStatus.Created, 1);
        var request = new SmartImportRequest { PhotoWorkspacePath = temp.Combine("photos"), VideoWorkspacePath = temp.Combine("videos"), CreateProxy = true };
        var imported = new SmartImportResult
        {
            StartedAt = DateTime.Now,
            CompletedAt = DateTime.Now,
            Files = [Imported(photoFolder, "a.jpg", MediaFileKind.Photo), Imported(videoFolder, "b.mp4", MediaFileKind.Video)],
            LightroomCatalogs = [catalog],
            PostImportTasks =
            [
                new(1, PostImportTaskKind.CreateCatalog, photoFolder) { Status = PostImportTaskStatus.Completed },
                new(2, PostImportTaskKind.BuildPreviews, photoFolder),
                new(3, PostImportTaskKind.ExportJpg, photoFolder),
                new(4, PostImportTaskKind.CreateProxy, videoFolder)
            ]
        };
        var previews = new FakeLightroom { FailPreviewsOnce = true };
        var catalogs = new FakeCatalogs();
        var hootHoot = new FakeHootHoot();
        var runner = new PostImportQueueRunner(previews, hootHoot, previews, catalogs);

        var paused = await runner.ResumeAsync(request, imported, null, CancellationToken.None);
        var resumed = await runner.ResumeAsync(request, paused, null, CancellationToken.None);

        Assert.Equal(
            [PostImportTaskStatus.Completed, PostImportTaskStatus.Failed, PostImportTaskStatus.Waiting, PostImportTaskStatus.Submitted],
            paused.PostImportTasks.Select(task => task.Status));
        Assert.Equal("Lightroom was closed", paused.PostImportTasks[1].Error);
        Assert.True(paused.HasFailures);
        Assert.All(resumed.PostImportTasks, task => Assert.True(task.Status is PostImportTaskStatus.Completed or PostImportTaskStatus.Submitted));
        Assert.Equal((3, 3, 1), (resumed.PostImportTasks[1].StandardCount, resumed.PostImportTasks[1].SmartCount, resumed.PostImportTasks[2].ExportedCount));
        Assert.False(resumed.HasFailures);
        Assert.Single(resumed.LightroomPreviews);
        Assert.Equal(2, catalogs.Permits);
        Assert.Equal(Path.GetFullPath(videoFolder), Assert.IsType<HootHootCreateProxyCommand>(Assert.Single(hootHoot.Commands)).MediaPath);
    }

    private static ImportFileResult Imported(string folder, string name, MediaFileKind kind) => new()
    {
        SourcePath = name,
        DestinationPath = folder,
        DestinationFilePath = Path.Combine(folder, name),
        FileName = name,
        Kind = kind,
        Status = ImportFileStatus.Copied,
        CaptureTime = new DateTime(2024, 5, 7),
        CaptureTimeSource = CaptureTimeSource.EmbeddedMetadata,
        Size = 1,
        Message = string.Empty
    };
}

/// <summary>
/// Test double of the Lightroom preview and export plug-in services.
/// </summary>
internal sealed class FakeLightroom : ILightroomPreviewService, ILightroomExportService
{
    public bool FailPreviewsOnce { get; set; }

    public LightroomPreviewSetup CheckSetup() => throw new NotSupportedException();

    public string? PreparePlugin() => throw new NotSupportedException();

    public Task OpenLightroomAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();

    public Task<IReadOnlyList<LightroomPreviewResult>> BuildAsync(IReadOnlyList<LightroomCatalogResult> catalogs, IProgress<LightroomPreviewProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var failed = FailPreviewsOnce;
        FailPreviewsOnce = false;
        return Task.FromResult<IReadOnlyList<LightroomPreviewResult>>(catalogs
            .Select(catalog => failed
                ? new LightroomPreviewResult(catalog.CatalogPath, 0, 0, false, "Lightroom was closed")
                : new LightroomPreviewResult(catalog.CatalogPath, 3, 3, true))
            .ToArray());
    }

    public Task<IReadOnlyList<LightroomExportResult>> ExportAsync(IReadOnlyList<LightroomCatalogResult> catalogs, IProgress<LightroomExportProgress>? progress = null, CancellationToken cancellationToken = default)
        => Task.FromResult<IReadOnlyList<LightroomExportResult>>(catalogs
            .Select(catalog => new LightroomExportResult(catalog.CatalogPath, Path.GetDirectoryName(catalog.CatalogPath)!, 1, true))
            .ToArray());
}

/// <summary>
/// Test double of the Ralrivo service client: grants every preview permit.
/// </summary>
internal sealed class FakeCatalogs : IRalrivoCloudCatalogService
{
    public int Permits { get; private set; }

    /// <summary>
    /// Resuming must not make the catalog again, so a call fails the task.
    /// </summary>
    public Task<LightroomCatalogResult> CreateAsync(string folder, IReadOnlyList<ImportFileResult> photos, LightroomPreset preset, CancellationToken cancellationToken)
        => throw new NotSupportedException();

    public Task<LightroomPreviewPermit> GetPreviewPermitAsync(string catalogPath, CancellationToken cancellationToken)
    {
        Permits++;
        return Task.FromResult(new LightroomPreviewPermit(catalogPath, "permit", DateTimeOffset.UtcNow.AddMinutes(5)));
    }

    public Task<RalrivoLightroomAccess> GetAccessAsync(bool refresh, CancellationToken cancellationToken) => throw new NotSupportedException();

    public Task<Uri> CheckoutAsync(string plan, CancellationToken cancellationToken) => throw new NotSupportedException();

    public Task<Uri> PortalAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
}

/// <summary>
/// Test double of the HootHoot launcher: accepts and records every workflow command.
/// </summary>
internal sealed class FakeHootHoot : IHootHootLauncher
{
    public List<HootHootWorkflowCommand> Commands { get; } = [];

    public string GetInstalledExecutablePath() => throw new NotSupportedException();

    public Task LaunchAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();

    public Task LaunchInstallerAsync(CancellationToken cancellationToken = default) => throw new NotSupportedException();

    public Task LaunchWorkflowAsync(HootHootWorkflowCommand command, CancellationToken cancellationToken = default)
    {
        Commands.Add(command);
        return Task.CompletedTask;
    }
}
