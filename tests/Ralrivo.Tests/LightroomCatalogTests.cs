/*
 * Exercises LightroomCatalogManifestWriter end to end. The Manifest helper scans a folder with
 * LightroomFolderScanner and has RalrivoCloudCatalogService.Manifest describe it. Create writes a
 * new SQLite catalog from that manifest, and Append writes a copy to a new file with only the
 * photos the catalog lacks. Results are read back through the writer's own readers or raw SQL on
 * the catalog tables. Append must keep the catalog identity and must refuse a catalog whose schema
 * has an extra column, table or index, writing no output.
 */
using Microsoft.Data.Sqlite;
using Ralrivo.Storage.Integration.Lightroom;

namespace Ralrivo.Tests;

public class LightroomCatalogTests
{
    [Fact]
    public void CatalogIsCreatedFromTheFolderAndReadBack()
    {
        using var temp = new TempFolder();
        var first = TestMedia.WriteJpeg(temp.Combine("a.jpg"), new DateTime(2024, 5, 6, 7, 8, 9), "Model A", 64, 48, 400);
        // Width, height, capture time, model and ISO are written into each JPEG so every joined
        // column below can be checked against a known value.
        var second = TestMedia.WriteJpeg(temp.Combine("May", "b.jpg"), new DateTime(2024, 5, 7, 10, 0, 0), "Model B", 30, 20, 800);
        var catalog = temp.Combine("Lightroom Catalog", "x.lrcat");
        // The preset's ProcessVersion appears in each image's develop settings, and its name,
        // prefixed with Ralrivo:, becomes the develop history step.
        var preset = new LightroomPreset("Warm", new Dictionary<string, string> { ["ProcessVersion"] = "11.0", ["Temperature"] = "5500" });

        // The identity is given explicitly so ReadIdentity can be checked against a known value.
        LightroomCatalogManifestWriter.Create(Manifest(temp.Path, catalog, preset), catalog, catalogIdentity: "IDENTITY-1");

        // ReadPhotoPaths returns paths in the writer's normalized form in no asserted order, hence
        // Order() and NormalizePath on the expected side.
        Assert.Equal(new[] { first, second }.Select(LightroomCatalogManifestWriter.NormalizePath), LightroomCatalogManifestWriter.ReadPhotoPaths(catalog).Order());
        Assert.Equal("IDENTITY-1", LightroomCatalogManifestWriter.ReadIdentity(catalog));
        // Each row joins an image to its EXIF, camera model, develop settings and history step.
        // captureTime carries milliseconds, CAST makes the ISO print as a whole number whatever
        // numeric type it is stored as, and hasDevelopAdjustmentsEx is 1 for both photos.
        Assert.Equal(
            ["64x48 2024-05-06T07:08:09.000 Model A ISO 400 11.0 1 Ralrivo: Warm", "30x20 2024-05-07T10:00:00.000 Model B ISO 800 11.0 1 Ralrivo: Warm"],
            Query(catalog, """
                SELECT i.fileWidth || 'x' || i.fileHeight || ' ' || i.captureTime || ' ' || m.value || ' ISO ' || CAST(e.isoSpeedRating AS INTEGER) || ' ' || d.processVersion || ' ' || d.hasDevelopAdjustmentsEx || ' ' || h.name
                FROM Adobe_images i JOIN AgHarvestedExifMetadata e ON e.image = i.id_local JOIN AgInternedExifCameraModel m ON m.id_local = e.cameraModelRef
                JOIN Adobe_imageDevelopSettings d ON d.image = i.id_local JOIN Adobe_libraryImageDevelopHistoryStep h ON h.image = i.id_local ORDER BY i.captureTime
                """));
    }

    [Fact]
    public void AppendAddsOnlyTheNewPhotosAndKeepsTheIdentity()
    {
        using var temp = new TempFolder();
        TestMedia.WriteJpeg(temp.Combine("a.jpg"), new DateTime(2024, 5, 6, 7, 8, 9));
        var catalog = temp.Combine("Lightroom Catalog", "x.lrcat");
        // The catalog is made before b.jpg exists, so it holds only a.jpg.
        LightroomCatalogManifestWriter.Create(Manifest(temp.Path, catalog), catalog);
        TestMedia.WriteJpeg(temp.Combine("May", "b.jpg"), new DateTime(2024, 5, 7, 7, 8, 9));
        var output = temp.Combine("out.lrcat");

        // onlyNew makes the manifest describe just the photos the catalog lacks; Append reads
        // catalog and writes the merged result to output.
        var update = LightroomCatalogManifestWriter.Append(catalog, Manifest(temp.Path, catalog, onlyNew: catalog), output);

        // TotalPhotoCount counts old and new photos together, and AddedPaths holds only b.jpg,
        // relative to the folder with a forward slash.
        Assert.Equal(2, update.TotalPhotoCount);
        Assert.Equal(["May/b.jpg"], update.AddedPaths);
        Assert.Equal(LightroomCatalogManifestWriter.ReadIdentity(catalog), LightroomCatalogManifestWriter.ReadIdentity(output));
        // The source still has one photo and the output two, so Append writes a new file instead
        // of editing in place.
        Assert.Equal((1, 2), (LightroomCatalogManifestWriter.ReadPhotoPaths(catalog).Count, LightroomCatalogManifestWriter.ReadPhotoPaths(output).Count));
    }

    /// <summary>
    /// Each change alters the schema without touching any rows: an added column, an extra table, or
    /// an extra index on an existing table.
    /// </summary>
    [Theory]
    [InlineData("ALTER TABLE AgLibraryFile ADD COLUMN extra")]
    [InlineData("CREATE TABLE Extra (id_local INTEGER PRIMARY KEY)")]
    [InlineData("CREATE INDEX index_AgLibraryFile_folder ON AgLibraryFile(folder)")]
    public void AppendRefusesACatalogWhoseSchemaDiffers(string change)
    {
        using var temp = new TempFolder();
        TestMedia.WriteJpeg(temp.Combine("a.jpg"), new DateTime(2024, 5, 6, 7, 8, 9));
        var catalog = temp.Combine("Lightroom Catalog", "x.lrcat");
        LightroomCatalogManifestWriter.Create(Manifest(temp.Path, catalog), catalog);
        var altered = temp.Combine("altered.lrcat");
        // The change goes onto a copy, so the manifest built from the unchanged catalog stays
        // valid and only the schema differs.
        File.Copy(catalog, altered);
        Query(altered, change, write: true);
        TestMedia.WriteJpeg(temp.Combine("b.jpg"), new DateTime(2024, 5, 7, 7, 8, 9));
        var output = temp.Combine("out.lrcat");

        var error = Assert.Throws<InvalidDataException>(() => LightroomCatalogManifestWriter.Append(altered, Manifest(temp.Path, catalog), output));

        Assert.Contains("schema is not supported", error.Message);
        // A refused catalog leaves no partial output file behind.
        Assert.False(File.Exists(output));
    }

    /// <summary>
    /// The manifest the cloud client makes for the folder; with <paramref name="onlyNew"/> it
    /// describes only the photos that catalog lacks, as an update does.
    /// </summary>
    private static LightroomCatalogManifest Manifest(string folder, string catalogPath, LightroomPreset? preset = null, string? onlyNew = null)
    {
        var scanned = LightroomFolderScanner.Scan(folder, [], CancellationToken.None);
        // Paths already in the onlyNew catalog, in normalized form; with onlyNew null nothing is
        // known and every scanned photo is described.
        var known = onlyNew is null ? [] : LightroomCatalogManifestWriter.ReadPhotoPaths(onlyNew).ToHashSet();
        var described = scanned.Where(p => !known.Contains(LightroomCatalogManifestWriter.NormalizePath(p.DestinationFilePath))).ToArray();
        // Both the full scan and the filtered subset are passed; with onlyNew null they are the
        // same set.
        return RalrivoCloudCatalogService.Manifest(folder, catalogPath, preset ?? LightroomPreset.None, scanned, described, CancellationToken.None);
    }

    private static string[] Query(string catalog, string sql, bool write = false)
    {
        // Pooling is off so the file handle closes with the connection and the temp folder can be
        // deleted; write mode is used only to apply a schema change.
        using var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = catalog, Mode = write ? SqliteOpenMode.ReadWrite : SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        db.Open();
        using var command = db.CreateCommand();
        command.CommandText = sql;
        using var reader = command.ExecuteReader();
        var rows = new List<string>();
        while (reader.Read()) rows.Add(Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture)!);
        return rows.ToArray();
    }
}
