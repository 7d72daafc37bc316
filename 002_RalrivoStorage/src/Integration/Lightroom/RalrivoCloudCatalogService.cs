using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Jpeg;
using MetadataExtractor.Formats.Png;
using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Integration.Lightroom;

/// <summary>
/// The client of the Ralrivo service: every request carries the session access token as its
/// Bearer token. The service gives leave for each catalog and preview operation; the catalog
/// itself is built on this machine, as "&lt;folder&gt;/Lightroom Catalog/&lt;folder name&gt;.lrcat".
/// </summary>
public sealed class RalrivoCloudCatalogService : IRalrivoCloudCatalogService
{
    private const string CatalogFolderName = "Lightroom Catalog";
    private const string TemporaryFolderName = "Ralrivo Temp";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly Func<string?> _tokenProvider;
    private RalrivoLightroomAccess? _access;

    public RalrivoCloudCatalogService(Uri serviceUrl, Func<string?> tokenProvider)
    {
        // The trailing slash makes relative paths append to the base path instead of replacing its
        // last segment.
        _http = new HttpClient { BaseAddress = new Uri(serviceUrl.AbsoluteUri.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };
        _tokenProvider = tokenProvider;
    }

    /// <summary>
    /// The service address comes from RALRIVO_SERVICE_URL; no host is named in code.
    /// </summary>
    public static RalrivoCloudCatalogService FromEnvironment(Func<string?> tokenProvider)
    {
        var value = Environment.GetEnvironmentVariable("RALRIVO_SERVICE_URL");
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException("RALRIVO_SERVICE_URL is not set; it must name the Ralrivo service address, such as http://127.0.0.1:5080/.");
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var url) || url.Scheme is not ("http" or "https"))
            throw new InvalidOperationException($"RALRIVO_SERVICE_URL is not an http(s) address: {value}");
        return new RalrivoCloudCatalogService(url, tokenProvider);
    }

    /// <summary>
    /// Builds the folder's catalog, or adds the folder's new photos to the one already there.
    /// Every photo in the folder is listed, not just <paramref name="photos"/>, which only spare
    /// re-reading their capture times. Refusals and failures come back as Failed with the message;
    /// only the caller's own cancellation throws.
    /// </summary>
    public async Task<LightroomCatalogResult> CreateAsync(string folder, IReadOnlyList<ImportFileResult> photos, LightroomPreset preset, CancellationToken cancellationToken)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        var catalogPath = Path.Combine(root, CatalogFolderName, Path.GetFileName(root) + ".lrcat");
        try
        {
            var scanned = await Task.Run(() => LightroomFolderScanner.Scan(root, photos, cancellationToken), cancellationToken);
            if (scanned.Count == 0)
                return Result(catalogPath, LightroomCatalogStatus.Failed, [], 0, "The folder holds no photos.");
            return File.Exists(catalogPath)
                ? await UpdateAsync(root, catalogPath, scanned, preset, cancellationToken)
                : await CreateNewAsync(root, catalogPath, scanned, preset, cancellationToken);
        }
        catch (Exception exception) when (!(exception is OperationCanceledException && cancellationToken.IsCancellationRequested))
        {
            return Result(catalogPath, LightroomCatalogStatus.Failed, [], 0, exception.Message);
        }
    }

    public async Task<LightroomPreviewPermit> GetPreviewPermitAsync(string catalogPath, CancellationToken cancellationToken)
    {
        var reply = await SendAsync<PermitReply>(HttpMethod.Post, "lightroom/previews/permit", new { catalogPath }, cancellationToken);
        return new LightroomPreviewPermit(catalogPath, reply.PermitId, reply.ExpiresAtUtc);
    }

    /// <summary>
    /// The last answer is kept and given again unless <paramref name="refresh"/> asks the service
    /// anew.
    /// </summary>
    public async Task<RalrivoLightroomAccess> GetAccessAsync(bool refresh, CancellationToken cancellationToken)
    {
        if (!refresh && _access is { } cached) return cached;
        var reply = await SendAsync<AccessReply>(HttpMethod.Get, "lightroom/access", null, cancellationToken);
        return _access = new RalrivoLightroomAccess(reply.IsActive, reply.Plan ?? string.Empty, reply.Status ?? string.Empty, reply.CurrentPeriodEndUtc);
    }

    public async Task<Uri> CheckoutAsync(string plan, CancellationToken cancellationToken)
        => Link(await SendAsync<LinkReply>(HttpMethod.Post, "billing/checkout", new { plan }, cancellationToken));

    public async Task<Uri> PortalAsync(CancellationToken cancellationToken)
        => Link(await SendAsync<LinkReply>(HttpMethod.Post, "billing/portal", null, cancellationToken));

    private async Task<LightroomCatalogResult> CreateNewAsync(string root, string catalogPath, IReadOnlyList<ImportFileResult> scanned, LightroomPreset preset, CancellationToken cancellationToken)
    {
        await RequestLeaveAsync("create", root, scanned.Count, cancellationToken);
        await Task.Run(() =>
        {
            var manifest = Manifest(root, catalogPath, preset, scanned, scanned, cancellationToken);
            LightroomCatalogManifestWriter.Create(manifest, catalogPath, cancellationToken);
        }, cancellationToken);
        var added = scanned.Select(p => Path.GetFullPath(p.DestinationFilePath)).ToArray();
        return Result(catalogPath, LightroomCatalogStatus.Created, added, added.Length);
    }

    /// <summary>
    /// The guard keeps Lightroom (and other updates) out while the catalog is read, copied with
    /// the new photos into the Ralrivo Temp folder, checked to keep its identity and moved over the
    /// original. The original stays untouched until that move.
    /// </summary>
    private async Task<LightroomCatalogResult> UpdateAsync(string root, string catalogPath, IReadOnlyList<ImportFileResult> scanned, LightroomPreset preset, CancellationToken cancellationToken)
    {
        using var guard = new LightroomCatalogFileGuard(catalogPath);
        var identity = LightroomCatalogManifestWriter.ReadIdentity(catalogPath);
        var comparer = PathComparer;
        var known = LightroomCatalogManifestWriter.ReadPhotoPaths(catalogPath).ToHashSet(comparer);
        var rootPath = LightroomCatalogManifestWriter.NormalizePath(root);
        var added = scanned.Where(p => !known.Contains(rootPath + "/" + RelativePath(root, p.DestinationFilePath))).ToArray();
        if (added.Length == 0)
            return Result(catalogPath, LightroomCatalogStatus.AlreadyExists, [], known.Count);

        await RequestLeaveAsync("update", root, added.Length, cancellationToken);
        var temporaryFolder = Path.Combine(root, TemporaryFolderName);
        var output = Path.Combine(temporaryFolder, Guid.NewGuid().ToString("N") + ".lrcat");
        try
        {
            var update = await Task.Run(() =>
            {
                System.IO.Directory.CreateDirectory(temporaryFolder);
                var manifest = Manifest(root, catalogPath, preset, scanned, added, cancellationToken);
                return LightroomCatalogManifestWriter.Append(catalogPath, manifest, output, cancellationToken);
            }, cancellationToken);
            if (update.AddedPaths.Count == 0)
                return Result(catalogPath, LightroomCatalogStatus.AlreadyExists, [], update.TotalPhotoCount);
            if (LightroomCatalogManifestWriter.ReadIdentity(output) != identity)
                throw new InvalidDataException("The updated catalog lost its identity. The original was preserved.");
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(output, catalogPath, true);
            var paths = update.AddedPaths.Select(p => Path.GetFullPath(Path.Combine(root, p))).ToArray();
            return Result(catalogPath, LightroomCatalogStatus.Updated, paths, update.TotalPhotoCount);
        }
        finally
        {
            if (File.Exists(output)) File.Delete(output);
            if (System.IO.Directory.Exists(temporaryFolder) && !System.IO.Directory.EnumerateFileSystemEntries(temporaryFolder).Any())
                System.IO.Directory.Delete(temporaryFolder);
        }
    }

    private static LightroomCatalogResult Result(string catalogPath, LightroomCatalogStatus status, IReadOnlyList<string> added, int total, string error = "")
        => new(catalogPath, status, added.Count, error) { AddedPhotoPaths = added, TotalPhotoCount = total };

    /// <summary>
    /// Follows the scanner's case rule: paths differ only by case on Windows alone.
    /// </summary>
    private static StringComparer PathComparer => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// <summary>
    /// Lists every photo of the folder, with metadata read for <paramref name="described"/> only
    /// (an update needs it just for the photos it adds).
    /// </summary>
    internal static LightroomCatalogManifest Manifest(string root, string catalogPath, LightroomPreset preset, IReadOnlyList<ImportFileResult> all, IReadOnlyList<ImportFileResult> described, CancellationToken cancellationToken)
    {
        var photos = new List<LightroomCatalogPhoto>(described.Count);
        foreach (var photo in described)
        {
            cancellationToken.ThrowIfCancellationRequested();
            photos.Add(ReadPhoto(root, photo, preset));
        }

        return new LightroomCatalogManifest(root, catalogPath, preset.Name, photos)
        {
            PathsCaseSensitive = !OperatingSystem.IsWindows(),
            PhotoPaths = all.Select(p => RelativePath(root, p.DestinationFilePath)).ToArray()
        };
    }

    private static string RelativePath(string root, string path) => Path.GetRelativePath(root, Path.GetFullPath(path)).Replace('\\', '/');

    /// <summary>
    /// Size and orientation come from the file's own headers; the descriptive XMP (embedded, with
    /// the sidecar winning) gives the camera, lens and exposure values. Aperture and shutter speed
    /// are stored as APEX values, as Lightroom does: f/4 gives 4, 1/250 s gives about 7.97. The
    /// develop fields come from the preset; no preset means an unadjusted photo shot "As Shot".
    /// </summary>
    private static LightroomCatalogPhoto ReadPhoto(string root, ImportFileResult photo, LightroomPreset preset)
    {
        var path = Path.GetFullPath(photo.DestinationFilePath);
        var file = new FileInfo(path);
        IReadOnlyList<MetadataExtractor.Directory> directories;
        try
        {
            directories = ImageMetadataReader.ReadMetadata(path);
        }
        catch (ImageProcessingException)
        {
            directories = [];
        }

        var width = Dimension(directories, JpegDirectory.TagImageWidth, ExifDirectoryBase.TagExifImageWidth, PngDirectory.TagImageWidth);
        var height = Dimension(directories, JpegDirectory.TagImageHeight, ExifDirectoryBase.TagExifImageHeight, PngDirectory.TagImageHeight);
        var orientation = directories.OfType<ExifIfd0Directory>().FirstOrDefault() is { } ifd0 && ifd0.TryGetInt32(ExifDirectoryBase.TagOrientation, out var value)
            ? value switch { 2 => "BA", 3 => "CD", 4 => "DC", 5 => "AD", 6 => "BC", 7 => "CB", 8 => "DA", _ => "AB" }
            : "AB";
        var document = LightroomPhotoMetadata.Read(path, width, height, orientation);
        var sidecar = LightroomPhotoMetadata.FindSidecar(path);
        var synchronized = sidecar is null ? file.LastWriteTimeUtc : new[] { file.LastWriteTimeUtc, File.GetLastWriteTimeUtc(sidecar) }.Max();
        var fNumber = LightroomPhotoMetadata.Number(document, "FNumber");
        var exposure = LightroomPhotoMetadata.Number(document, "ExposureTime");
        var relativeDirectory = Path.GetRelativePath(root, file.DirectoryName!).Replace('\\', '/');
        var settings = preset.Settings;
        return new LightroomCatalogPhoto(
            relativeDirectory == "." ? string.Empty : relativeDirectory,
            file.Name,
            Path.GetFileName(photo.SourcePath),
            Format(path),
            photo.CaptureTime,
            file.Length,
            file.LastWriteTimeUtc,
            synchronized,
            sidecar is null ? string.Empty : Path.GetExtension(sidecar).TrimStart('.'),
            width,
            height,
            orientation,
            LightroomPhotoMetadata.CompressDescriptiveMetadata(document),
            preset.DevelopText,
            settings.GetValueOrDefault("ProcessVersion", string.Empty),
            settings.GetValueOrDefault("WhiteBalance", "As Shot"),
            bool.TryParse(settings.GetValueOrDefault("ConvertToGrayscale"), out var grayscale) && grayscale,
            !preset.IsEmpty,
            Number(settings.GetValueOrDefault("LensProfileEnable")),
            Number(settings.GetValueOrDefault("AutoLateralCA")),
            LightroomPhotoMetadata.Value(document, "Model") ?? string.Empty,
            LightroomPhotoMetadata.Value(document, "SerialNumber") ?? string.Empty,
            LightroomPhotoMetadata.Value(document, "Lens") ?? string.Empty,
            LightroomPhotoMetadata.Number(document, "ISOSpeedRatings"),
            LightroomPhotoMetadata.Number(document, "FocalLength"),
            fNumber > 0 ? 2 * Math.Log2(fNumber.Value) : null,
            exposure > 0 ? -Math.Log2(exposure.Value) : null);
    }

    /// <summary>
    /// The first positive value among the JPEG frame, the EXIF pixel size and the PNG header; 0
    /// when none is known.
    /// </summary>
    private static int Dimension(IReadOnlyList<MetadataExtractor.Directory> directories, int jpegTag, int exifTag, int pngTag)
    {
        foreach (var (directory, tag) in directories.OfType<JpegDirectory>().Select(d => ((MetadataExtractor.Directory)d, jpegTag))
            .Concat(directories.OfType<ExifSubIfdDirectory>().Select(d => ((MetadataExtractor.Directory)d, exifTag)))
            .Concat(directories.OfType<PngDirectory>().Select(d => ((MetadataExtractor.Directory)d, pngTag))))
            if (directory.TryGetInt32(tag, out var value) && value > 0)
                return value;
        return 0;
    }

    /// <summary>
    /// Lightroom's file formats: DNG apart from the other camera raw files, which are all "RAW".
    /// </summary>
    private static string Format(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".jpg" or ".jpeg" or ".jpe" => "JPG",
        ".tif" or ".tiff" => "TIFF",
        ".png" => "PNG",
        ".heic" or ".heif" or ".hif" => "HEIC",
        ".webp" => "WEBP",
        ".avif" => "AVIF",
        ".dng" => "DNG",
        _ => "RAW"
    };

    private static double Number(string? value)
        => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;

    private async Task RequestLeaveAsync(string operation, string folder, int photoCount, CancellationToken cancellationToken)
        => await SendAsync<LeaveReply>(HttpMethod.Post, "lightroom/catalogs/leave", new { operation, folder, photoCount }, cancellationToken);

    private Uri Link(LinkReply reply)
        => new(_http.BaseAddress!, reply.Url ?? throw new InvalidDataException("The Ralrivo service sent no link."));

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        var token = _tokenProvider();
        if (string.IsNullOrWhiteSpace(token))
            throw new RalrivoServiceException(HttpStatusCode.Unauthorized, "SIGN_IN_REQUIRED", "Not signed in", "Sign in to Ralrivo before using the Lightroom features.");
        using var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body, options: Json) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await _http.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw await RefusalAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken)
            ?? throw new InvalidDataException($"The Ralrivo service sent an empty answer to {path}.");
    }

    /// <summary>
    /// Reads the problem details; a body that isn't one still gives the status code.
    /// </summary>
    private static async Task<RalrivoServiceException> RefusalAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        Problem? problem = null;
        try
        {
            problem = await response.Content.ReadFromJsonAsync<Problem>(Json, cancellationToken);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
        }

        var code = string.IsNullOrWhiteSpace(problem?.Code) ? "UNKNOWN" : problem.Code;
        var title = string.IsNullOrWhiteSpace(problem?.Title) ? response.ReasonPhrase ?? string.Empty : problem.Title;
        var message = response.StatusCode switch
        {
            HttpStatusCode.PaymentRequired => $"A Ralrivo Lightroom plan is needed for Lightroom catalogs and previews. Subscribe in the Lightroom settings. ({code})",
            HttpStatusCode.Unauthorized => $"Your Ralrivo session has ended. Sign in again. ({code})",
            _ => $"The Ralrivo service refused the request: {title} ({code}, HTTP {(int)response.StatusCode})."
        };
        return new RalrivoServiceException(response.StatusCode, code, title, message);
    }

    private sealed record Problem(string? Code, string? Title, int? Status);

    private sealed record AccessReply(bool IsActive, string? Plan, string? Status, DateTimeOffset? CurrentPeriodEndUtc);

    private sealed record LeaveReply(string LeaveId);

    private sealed record PermitReply(string PermitId, DateTimeOffset ExpiresAtUtc);

    private sealed record LinkReply(string? Url);
}
