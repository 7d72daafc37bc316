/*
 * Drives LightroomPreviewService and LightroomExportService through a LightroomPreviewHost that
 * runs the program at StandIns.Lightroom, exchanging files in a folder under a per-test temp
 * folder. WriteCatalog makes a minimal SQLite catalog with photos beside it, and Recorder collects
 * progress reports. PermitService answers the permit request for each catalog and refuses one. The
 * tests check per-catalog preview results and progress stages, the JPEGs export writes, and how
 * CheckSetup reports a missing Lightroom, a missing plugin or an old heartbeat.
 */
using Microsoft.Data.Sqlite;
using Ralrivo.Storage.Integration.Lightroom;
using Ralrivo.Storage.Models;

namespace Ralrivo.Tests;

/// <summary>
/// The preview and export services with the Lightroom stand-in (stubs/Lightroom) as Lightroom Classic.
/// </summary>
public sealed class LightroomServiceTests : IDisposable
{
    private readonly TempFolder _temp = new();

    /// <summary>
    /// The exchange folder holds the Ralrivo.lrplugin folder and the heartbeat.json that CheckSetup
    /// looks at.
    /// </summary>
    private string Exchange => _temp.Combine("exchange");

    public void Dispose()
    {
        // The stand-in stops once its exchange folder is gone.
        StandIns.DeleteFolder(Exchange);
        _temp.Dispose();
    }

    [Fact]
    public async Task BuildAsync_OpensEachCatalogInLightroomAndReturnsThePluginsCounts_ARefusedPermitFailsItsCatalog()
    {
        // first holds a JPEG and a NEF, so both of its preview counts should be 2.
        var first = WriteCatalog("first", "one.jpg", "two.nef");
        var unpaid = WriteCatalog("unpaid", "three.jpg");
        var second = WriteCatalog("second", "four.jpg");
        // Only the preview service gets a permit source; the export test constructs its service
        // without one.
        var cloud = new PermitService(unpaid);
        var service = new LightroomPreviewService(new LightroomPreviewHost(Exchange, StandIns.Lightroom), Exchange, cloud);
        // PreparePlugin returns where it placed the plugin, a Ralrivo.lrplugin folder inside the
        // exchange folder.
        Assert.Equal(Path.Combine(Exchange, "Ralrivo.lrplugin"), service.PreparePlugin());
        var progress = new Recorder<LightroomPreviewProgress>();

        var results = await service.BuildAsync([Catalog(first), Catalog(unpaid), Catalog(second)], progress);

        // A refused permit fails only its own catalog, with the exception message as Error and
        // zero counts. The catalogs before and after it still succeed, with Error empty rather
        // than null.
        Assert.Equal(
            [(first, 2, 2, true, ""), (unpaid, 0, 0, false, "LIGHTROOM_PLAN_REQUIRED"), (second, 1, 1, true, "")],
            results.Select(result => (result.CatalogPath, result.StandardCount, result.SmartCount, result.Succeeded, result.Error)));
        // A permit is requested for every catalog in input order, the refused one included.
        Assert.Equal([first, unpaid, second], cloud.Requested);
        // Lightroom already has the first catalog open when the second comes, so it switches.
        Assert.Equal("switching", progress.Items.First(item => item.CatalogPath == second).Stage);
        // The last report for first is done, with standard count, smart count and Total all 2.
        Assert.Equal(("done", 2, 2, 2), progress.Items.Where(item => item.CatalogPath == first)
            .Select(item => (item.Stage, item.StandardCount, item.SmartCount, item.Total)).Last());
    }

    [Fact]
    public async Task ExportAsync_WritesAJpgPerPhotoIntoTheFolderBesideTheCatalog()
    {
        var catalog = WriteCatalog("shoot", "one.jpg", "two.nef");
        var service = new LightroomExportService(new LightroomPreviewHost(Exchange, StandIns.Lightroom), Exchange);
        Assert.True(LightroomExportService.IsBundled);
        service.PreparePlugin();
        var progress = new Recorder<LightroomExportProgress>();

        var result = Assert.Single(await service.ExportAsync([Catalog(catalog)], progress));

        Assert.True(result.Succeeded, result.Error);
        // Output goes to a JPG folder next to the catalog, with one file per photo.
        Assert.Equal((_temp.Combine("shoot", "JPG"), 2), (result.OutputFolder, result.ExportedCount));
        // A JPEG source comes out byte for byte identical, while the NEF becomes two.jpg starting
        // with the JPEG start-of-image marker FF D8.
        Assert.Equal(File.ReadAllBytes(_temp.Combine("shoot", "one.jpg")), File.ReadAllBytes(_temp.Combine("shoot", "JPG", "one.jpg")));
        Assert.Equal([0xFF, 0xD8], File.ReadAllBytes(_temp.Combine("shoot", "JPG", "two.jpg"))[..2]);
        Assert.Equal(("done", 2, 2), progress.Items.Select(item => (item.Stage, item.ExportedCount, item.Total)).Last());
    }

    /// <summary>
    /// No executable gives LightroomMissing, and no heartbeat file gives PluginMissing. A heartbeat
    /// written 60 seconds ago gives PluginNotRunning, and only a fresh one with Lightroom present
    /// gives Ready.
    /// </summary>
    [Theory]
    [InlineData(false, null, LightroomPreviewSetupStatus.LightroomMissing)]
    [InlineData(true, null, LightroomPreviewSetupStatus.PluginMissing)]
    [InlineData(true, 60.0, LightroomPreviewSetupStatus.PluginNotRunning)]
    [InlineData(true, 0.0, LightroomPreviewSetupStatus.Ready)]
    public void CheckSetup_TellsWhatIsMissing(bool lightroomInstalled, double? heartbeatAgeSeconds, LightroomPreviewSetupStatus expected)
    {
        var lightroom = _temp.Combine("Lightroom.exe");
        if (lightroomInstalled)
        {
            // An empty file is enough for CheckSetup to count Lightroom as installed.
            TestMedia.WriteFile(lightroom, "");
        }

        if (heartbeatAgeSeconds is { } age)
        {
            // The DateTime argument backdates the heartbeat file by age seconds, which is the age
            // these cases vary; its catalogPath is empty.
            TestMedia.WriteFile(Path.Combine(Exchange, "heartbeat.json"), "{\"catalogPath\":\"\"}", DateTime.Now.AddSeconds(-age));
        }

        var setup = new LightroomPreviewService(new LightroomPreviewHost(Exchange, lightroom), Exchange).CheckSetup();

        // LightroomPath is null when Lightroom is missing, while the plugin folder path is
        // reported whatever the status.
        Assert.Equal((expected, lightroomInstalled ? lightroom : null, Path.Combine(Exchange, "Ralrivo.lrplugin")),
            (setup.Status, setup.LightroomPath, setup.PluginFolderPath));
    }

    /// <summary>
    /// Only the path varies between catalogs; status and counts are fixed values that these tests
    /// never check.
    /// </summary>
    private static LightroomCatalogResult Catalog(string path) =>
        new(path, LightroomCatalogStatus.Created, 0) { AddedPhotoPaths = [], TotalPhotoCount = 0 };

    /// <summary>
    /// A catalog in its own folder with just the tables the stand-in reads, and the photos beside it.
    /// </summary>
    private string WriteCatalog(string name, params string[] photos)
    {
        var folder = _temp.Combine(name);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, name + ".lrcat");
        // Pooling is off so the catalog file is closed on dispose and the program and the cleanup
        // can open or delete it.
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE AgLibraryRootFolder (id_local INTEGER PRIMARY KEY, absolutePath TEXT);
            CREATE TABLE AgLibraryFolder (id_local INTEGER PRIMARY KEY, rootFolder INTEGER, pathFromRoot TEXT);
            CREATE TABLE AgLibraryFile (id_local INTEGER PRIMARY KEY, folder INTEGER, idx_filename TEXT);
            CREATE TABLE Adobe_images (id_local INTEGER PRIMARY KEY, rootFile INTEGER);
            INSERT INTO AgLibraryRootFolder VALUES (1, $root);
            INSERT INTO AgLibraryFolder VALUES (1, 1, '');
            """;
        // The root path is stored with forward slashes and a trailing slash, and the only folder
        // row has an empty pathFromRoot, so each photo's full path is the root plus its file name.
        command.Parameters.AddWithValue("$root", folder.Replace('\\', '/') + "/");
        command.ExecuteNonQuery();
        // ids start at 1, key both the AgLibraryFile and Adobe_images rows, and also set each
        // JPEG's capture second so the photos differ.
        foreach (var (photo, id) in photos.Select((photo, index) => (photo, index + 1)))
        {
            if (photo.EndsWith(".jpg"))
            {
                TestMedia.WriteJpeg(Path.Combine(folder, photo), new DateTime(2024, 5, 1, 10, 0, id));
            }
            else
            {
                // Non-JPEG names get a short text body; export still has to produce a JPEG for
                // them.
                TestMedia.WriteFile(Path.Combine(folder, photo), "raw");
            }

            using var insert = connection.CreateCommand();
            insert.CommandText = """
                INSERT INTO AgLibraryFile VALUES ($id, 1, $name);
                INSERT INTO Adobe_images VALUES ($id, $id);
                """;
            insert.Parameters.AddWithValue("$id", id);
            insert.Parameters.AddWithValue("$name", photo);
            insert.ExecuteNonQuery();
        }

        return path;
    }

    /// <summary>
    /// Locks the list because progress can be reported from threads other than the test's while a
    /// service runs.
    /// </summary>
    private sealed class Recorder<T> : IProgress<T>
    {
        public List<T> Items { get; } = [];

        public void Report(T value)
        {
            lock (Items)
            {
                Items.Add(value);
            }
        }
    }

    /// <summary>
    /// Grants a preview permit for every catalog but one, which the service refuses as unpaid.
    /// </summary>
    private sealed class PermitService(string refused) : IRalrivoCloudCatalogService
    {
        public List<string> Requested { get; } = [];

        /// <summary>
        /// Records each request before deciding, so the refused catalog still appears in Requested;
        /// the refusal is thrown directly from the call rather than returned as a faulted task.
        /// </summary>
        public Task<LightroomPreviewPermit> GetPreviewPermitAsync(string catalogPath, CancellationToken cancellationToken)
        {
            Requested.Add(catalogPath);
            return catalogPath == refused
                ? throw new InvalidOperationException("LIGHTROOM_PLAN_REQUIRED")
                : Task.FromResult(new LightroomPreviewPermit(catalogPath, Guid.NewGuid().ToString("N"), DateTimeOffset.UtcNow.AddHours(1)));
        }

        /// <summary>
        /// All members other than the permit request throw NotSupportedException.
        /// </summary>
        public Task<LightroomCatalogResult> CreateAsync(string folder, IReadOnlyList<ImportFileResult> photos, LightroomPreset preset, CancellationToken cancellationToken)
            => throw new NotSupportedException();

        public Task<RalrivoLightroomAccess> GetAccessAsync(bool refresh, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<Uri> CheckoutAsync(string plan, CancellationToken cancellationToken) => throw new NotSupportedException();

        public Task<Uri> PortalAsync(CancellationToken cancellationToken) => throw new NotSupportedException();
    }
}
