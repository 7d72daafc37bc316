/*
 * Walks a folder tree and returns each photo file found in it as an import result, sorted by path.
 * Photos already in the imported list come back unchanged; any other photo has its metadata read
 * and is reported as already existing. The walk skips reparse points and four named kinds of
 * folder. Paths are compared case-insensitively on Windows and ordinally elsewhere.
 */
using Ralrivo.Storage.Models;
using Ralrivo.Storage.Services;

namespace Ralrivo.Storage.Integration.Lightroom;

internal static class LightroomFolderScanner
{
    public static IReadOnlyList<ImportFileResult> Scan(
        string folder,
        IReadOnlyList<ImportFileResult> imported,
        CancellationToken ct)
    {
        var comparer = OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

        // DistinctBy keeps the first result for each full destination path, so duplicate entries
        // cannot make ToDictionary throw.
        var known = imported
            .DistinctBy(p => Path.GetFullPath(p.DestinationFilePath), comparer)
            .ToDictionary(p => Path.GetFullPath(p.DestinationFilePath), comparer);

        var result = new List<ImportFileResult>();
        var reader = new MediaMetadataReader();

        // Starting from the full path makes the enumerated file paths full paths as well, so they
        // can match the dictionary keys.
        Visit(Path.GetFullPath(folder));

        return result
            .OrderBy(p => p.DestinationFilePath, comparer)
            .ToArray();

        void Visit(string directory)
        {
            ct.ThrowIfCancellationRequested();

            foreach (var file in Directory.EnumerateFiles(directory))
            {
                ct.ThrowIfCancellationRequested();

                // Reparse points such as symbolic links are skipped, so links are never followed
                // and no folder is scanned twice.
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                    continue;

                if (!MediaFileClassifier.TryGetKind(file, out var kind))
                    continue;

                if (kind != MediaFileKind.Photo)
                    continue;

                if (known.TryGetValue(file, out var original))
                {
                    result.Add(original);
                    continue;
                }

                var metadata = reader.Read(file, MediaFileKind.Photo);

                // DestinationPath takes the folder argument as passed, not its full path.
                result.Add(new ImportFileResult
                {
                    SourcePath = file,
                    DestinationPath = folder,
                    DestinationFilePath = file,
                    FileName = metadata.FileName,

                    Kind = MediaFileKind.Photo,
                    Status = ImportFileStatus.AlreadyExists,

                    CaptureTime = metadata.CaptureTime,
                    CaptureTimeSource = metadata.CaptureTimeSource,
                    Size = metadata.Size,

                    Message = ""
                });
            }

            foreach (var directoryPath in Directory.EnumerateDirectories(directory))
            {
                var name = Path.GetFileName(directoryPath);

                if ((File.GetAttributes(directoryPath) & FileAttributes.ReparsePoint) != 0)
                    continue;

                // Matching folders are skipped with their whole subtree, and case is ignored on
                // every platform.
                if (name.Equals("Lightroom Catalog", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (name.Equals("Ralrivo Temp", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (name.EndsWith(".lrdata", StringComparison.OrdinalIgnoreCase))
                    continue;

                if (name.EndsWith(".lrcat-data", StringComparison.OrdinalIgnoreCase))
                    continue;

                Visit(directoryPath);
            }
        }
    }
}
