// Stand-in for Adobe Lightroom Classic with the Ralrivo plug-in loaded (the plug-in is
// 002_RalrivoStorage/LightroomPlugin/Ralrivo.lrplugin). Started as Lightroom is, with a catalog path,
// it plays the plug-in's side of the file exchange described in LightroomPluginExchange.cs: it writes
// the heartbeat naming the open catalog, takes the jobs for that catalog and answers them with
// progress and result files. Counts come from the catalog itself (read-only SQLite: the photos of
// Adobe_images joined to AgLibraryFile); an export writes one JPG per photo (the original's bytes
// when it is a JPEG, a blank placeholder JPEG otherwise). It renders nothing.
// Lightroom loads the plug-in the user added, the one Ralrivo prepared in the exchange folder:
// without it there, nothing answers. Like Lightroom it runs once: started again with another catalog while running, it hands the
// catalog to the running one (which switches) and exits. The exchange folder is
// RALRIVO_LIGHTROOM_EXCHANGE or Ralrivo's default; it exits when that folder is removed or after
// ten idle minutes.
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

var exchange = Environment.GetEnvironmentVariable("RALRIVO_LIGHTROOM_EXCHANGE") is { Length: > 0 } configured
    ? configured
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralrivo", "Lightroom");
var heartbeat = Path.Combine(exchange, "heartbeat.json");
var openRequest = Path.Combine(exchange, "standin-open-request.txt");
var jobs = Path.Combine(exchange, "jobs");
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var catalog = args.Length > 0 && args[0].Length > 0 ? Path.GetFullPath(args[0]) : "";

Directory.CreateDirectory(exchange);
if (DateTime.UtcNow - File.GetLastWriteTimeUtc(heartbeat) < TimeSpan.FromSeconds(2))
{
    if (catalog.Length > 0)
    {
        Write(openRequest, catalog);
    }

    return 0;
}

var lastWork = DateTime.UtcNow;
while (Directory.Exists(exchange) && File.Exists(Path.Combine(exchange, "Ralrivo.lrplugin", "Info.lua")) && DateTime.UtcNow - lastWork < TimeSpan.FromMinutes(10))
{
    if (File.Exists(openRequest))
    {
        catalog = File.ReadAllText(openRequest);
        File.Delete(openRequest);
    }

    try
    {
        Write(heartbeat, JsonSerializer.Serialize(new { catalogPath = catalog }, json));
        foreach (var job in Directory.Exists(jobs) ? Directory.GetFiles(jobs, "*.job") : [])
        {
            var fields = File.ReadAllLines(job)
                .Select(line => line.Split('=', 2))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0], pair => pair[1]);
            if (catalog.Length == 0 || fields.GetValueOrDefault("catalog") != catalog)
            {
                continue;
            }

            File.Delete(job);
            lastWork = DateTime.UtcNow;
            Run(Path.GetFileNameWithoutExtension(job), fields);
        }
    }
    catch (IOException)
    {
        // The exchange folder is going away, or a file is being replaced: try again next round.
    }

    Thread.Sleep(250);
}

return 0;

void Run(string id, Dictionary<string, string> job)
{
    var progress = Path.Combine(jobs, id + ".progress.json");
    var result = Path.Combine(jobs, id + ".result.json");
    List<string> photos;
    try
    {
        photos = ReadPhotos(catalog);
    }
    catch (SqliteException exception)
    {
        Write(result, JsonSerializer.Serialize(new { succeeded = false, error = exception.Message }, json));
        return;
    }

    var kind = job.GetValueOrDefault("kind");
    var done = 0;
    var output = job.GetValueOrDefault("output") ?? "";
    if (kind == "export")
    {
        Directory.CreateDirectory(output);
    }
    else if (kind != "preview")
    {
        Write(result, JsonSerializer.Serialize(new { succeeded = false, error = $"Unknown job kind \"{kind}\"." }, json));
        return;
    }

    foreach (var photo in photos)
    {
        if (File.Exists(Path.Combine(jobs, id + ".cancel")))
        {
            Write(result, JsonSerializer.Serialize(new { succeeded = false, error = "Cancelled." }, json));
            return;
        }

        if (kind == "export")
        {
            var isJpeg = Path.GetExtension(photo).ToLowerInvariant() is ".jpg" or ".jpeg" && File.Exists(photo);
            File.WriteAllBytes(
                Path.Combine(output, Path.GetFileNameWithoutExtension(photo) + ".jpg"),
                isJpeg ? File.ReadAllBytes(photo) : BlankJpeg());
        }

        done++;
        Write(progress, kind == "export"
            ? JsonSerializer.Serialize(new { stage = "exporting", exported = done, total = photos.Count }, json)
            : JsonSerializer.Serialize(new { stage = "building", standard = done, smart = done, total = photos.Count }, json));
    }

    Write(result, kind == "export"
        ? JsonSerializer.Serialize(new { succeeded = true, exported = done, total = photos.Count }, json)
        : JsonSerializer.Serialize(new { succeeded = true, standard = done, smart = done, total = photos.Count }, json));
}

// The photos' full paths: root folder + folder path + file name, as Lightroom stores them.
static List<string> ReadPhotos(string catalogPath)
{
    using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
    {
        DataSource = catalogPath,
        Mode = SqliteOpenMode.ReadOnly,
        Pooling = false
    }.ToString());
    connection.Open();
    using var command = connection.CreateCommand();
    command.CommandText = """
        SELECT root.absolutePath, folder.pathFromRoot, file.idx_filename
        FROM Adobe_images image
        JOIN AgLibraryFile file ON file.id_local = image.rootFile
        JOIN AgLibraryFolder folder ON folder.id_local = file.folder
        JOIN AgLibraryRootFolder root ON root.id_local = folder.rootFolder
        ORDER BY image.id_local
        """;
    using var reader = command.ExecuteReader();
    var photos = new List<string>();
    while (reader.Read())
    {
        photos.Add(reader.GetString(0) + reader.GetString(1) + reader.GetString(2));
    }

    return photos;
}

static byte[] BlankJpeg() => Convert.FromBase64String(
    "/9j/4AAQSkZJRgABAQAAAQABAAD/2wBDABALDA4MChAODQ4SERATGCgaGBYWGDEjJR0oOjM9PDkzODdASFxOQERXRTc4UG1RV19iZ2hnPk1xeXBkeFxlZ2P/wAALCAAIAAgBAREA/8QAFAABAAAAAAAAAAAAAAAAAAAAB//EABQQAQAAAAAAAAAAAAAAAAAAAAD/2gAIAQEAAD8AQH//2Q==");

static void Write(string path, string content)
{
    File.WriteAllText(path + ".tmp", content, new UTF8Encoding(false));
    File.Move(path + ".tmp", path, true);
}
