/*
 * Builds a numbered queue of proxy and smart-edit commands for imported video files. Only
 * non-failed video results with a non-blank destination path are used. Those paths are trimmed,
 * made absolute, de-duplicated and sorted. Each resulting path then gets a proxy command, a
 * smart-edit command, or both, depending on the two flags.
 */
namespace Ralrivo.Storage.Integration;

public static class HootHootWorkflowQueue
{
    public static IReadOnlyList<HootHootWorkflowQueueItem> Create(
        IEnumerable<Ralrivo.Storage.Models.ImportFileResult> importedFiles,
        bool createProxy,
        bool createSmartEdit,
        HootHootProxyCodec proxyCodec = HootHootProxyCodec.Auto,
        HootHootProxyResolution proxyResolution = HootHootProxyResolution.Height540,
        HootHootProxyStorageLocation proxyStorageLocation = HootHootProxyStorageLocation.PremierePro)
    {
        ArgumentNullException.ThrowIfNull(importedFiles);
        // Returning before filtering means nothing is enumerated when neither command is wanted.
        if (!createProxy && !createSmartEdit)
        {
            return [];
        }

        // On Windows, paths are compared case-insensitively, so "C:\A.mp4" and "c:\a.mp4" collapse
        // into one target.
        var comparer = OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var targets = importedFiles
            .Where(file => file.Kind == Ralrivo.Storage.Models.MediaFileKind.Video
                && file.Status != Ralrivo.Storage.Models.ImportFileStatus.Failed)
            .Select(file => file.DestinationPath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(path => Path.GetFullPath(path.Trim()))
            .Distinct(comparer)
            .OrderBy(path => path, comparer)
            .ToArray();
        var items = new List<HootHootWorkflowQueueItem>();
        foreach (var target in targets)
        {
            if (createProxy)
            {
                // Numbers are 1-based and consecutive across the whole list. With both flags set
                // and two targets, the first path gets items 1 (proxy) and 2 (smart edit), and the
                // second gets 3 and 4.
                items.Add(new(items.Count + 1, target, new HootHootCreateProxyCommand
                {
                    MediaPath = target,
                    Codec = proxyCodec,
                    Resolution = proxyResolution,
                    StorageLocation = proxyStorageLocation
                }));
            }
            if (createSmartEdit)
            {
                items.Add(new(items.Count + 1, target, new HootHootCreateSmartEditCommand { MediaPath = target }));
            }
        }

        return items;
    }
}
