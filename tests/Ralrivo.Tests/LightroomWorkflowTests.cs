using Ralrivo.Storage.Integration.Lightroom;
using Ralrivo.Storage.Models;
using Ralrivo.Storage.Services;

namespace Ralrivo.Tests;

/// <summary>
/// The whole after-import Lightroom job as App joins it: the import service hands the photo folder
/// to the cloud catalog client (against the Ralrivo service stand-in, paid by the test), then the
/// preview and export services drive the Lightroom stand-in on the catalog that was written.
/// </summary>
public sealed class LightroomWorkflowTests(RalrivoServiceFixture service) : IClassFixture<RalrivoServiceFixture>, IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose()
    {
        StandIns.DeleteFolder(_temp.Combine("exchange"));
        _temp.Dispose();
    }

    [Fact]
    public async Task ImportBuildsTheCatalogItsPreviewsAndJpgsForAPaidAccount()
    {
        var email = $"{Guid.NewGuid():N}@example.com";
        var session = await service.StartSessionAsync(email);
        await service.MarkPaidAsync(email);
        var token = session.GetProperty("accessToken").GetString();
        var cloud = new RalrivoCloudCatalogService(service.BaseAddress, () => token);
        var exchange = _temp.Combine("exchange");
        var host = new LightroomPreviewHost(exchange, StandIns.Lightroom);
        var previews = new LightroomPreviewService(host, exchange, cloud);
        previews.PreparePlugin();
        TestMedia.WriteJpeg(_temp.Combine("card", "DCIM", "IMG_0001.JPG"), new DateTime(2024, 5, 6, 7, 8, 9));
        TestMedia.WriteJpeg(_temp.Combine("card", "DCIM", "IMG_0002.JPG"), new DateTime(2024, 5, 6, 9, 0, 0));
        var import = new SmartImportService(new MediaMetadataReader(), previews, lightroomExports: new LightroomExportService(host, exchange), cloudCatalogs: cloud);

        var result = await import.ImportAsync(new SmartImportRequest
        {
            SourceRootPath = _temp.Combine("card"),
            PhotoWorkspacePath = _temp.Combine("photos"),
            VideoWorkspacePath = _temp.Combine("videos"),
            ImportDate = new DateTime(2024, 5, 8),
            FolderNamingPreset = FolderNamingPreset.ShootDate,
            CreateLightroomCatalog = true,
            BuildLightroomPreviews = true,
            ExportLightroomJpg = true
        });

        var folder = _temp.Combine("photos", "2024-05-06");
        var catalog = Path.Combine(folder, "Lightroom Catalog", "2024-05-06.lrcat");
        Assert.Equal([(PostImportTaskKind.CreateCatalog, PostImportTaskStatus.Completed), (PostImportTaskKind.BuildPreviews, PostImportTaskStatus.Completed), (PostImportTaskKind.ExportJpg, PostImportTaskStatus.Completed)],
            result.PostImportTasks.Select(task => (task.Kind, task.Status)));
        Assert.Equal((catalog, LightroomCatalogStatus.Created, 2), (result.LightroomCatalogs[0].CatalogPath, result.LightroomCatalogs[0].Status, result.LightroomCatalogs[0].TotalPhotoCount));
        Assert.Equal((2, 2, true), (result.LightroomPreviews[0].StandardCount, result.LightroomPreviews[0].SmartCount, result.LightroomPreviews[0].Succeeded));
        Assert.Equal(["IMG_0001.jpg", "IMG_0002.jpg"], Directory.GetFiles(Path.Combine(folder, "Lightroom Catalog", "JPG")).Select(Path.GetFileName).Order());
    }
}
