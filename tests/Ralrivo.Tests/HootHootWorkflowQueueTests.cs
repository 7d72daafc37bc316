/*
 * Checks that HootHootWorkflowQueue.Create turns import results into numbered jobs. Each distinct
 * destination folder of a copied or already-present video gets a proxy command, a smart-edit
 * command or both, ordered by folder. Sequence numbers run from 1 across the whole queue. The File
 * helper builds an ImportFileResult in which only the folder, kind and status vary.
 */
using Ralrivo.Storage.Integration;
using Ralrivo.Storage.Models;

namespace Ralrivo.Tests;

public class HootHootWorkflowQueueTests
{
    [Fact]
    public void EachImportedVideoFolderGetsNumberedJobsOnce()
    {
        var root = Path.Combine(Path.GetTempPath(), "ralrivo-queue");
        var dayOne = Path.Combine(root, "2024-05-06");
        var dayTwo = Path.Combine(root, "2024-05-07");
        // Folders are compared after trimming and normalizing, so the padded path with a . segment
        // joins dayOne. Photos, failed copies and blank folders produce no job, while
        // AlreadyExists still counts.
        ImportFileResult[] files =
        [
            File(dayTwo, MediaFileKind.Video, ImportFileStatus.Copied),
            File(dayOne, MediaFileKind.Video, ImportFileStatus.AlreadyExists),
            File($"  {Path.Combine(root, ".", "2024-05-06")}  ", MediaFileKind.Video, ImportFileStatus.Copied),
            File(Path.Combine(root, "photos"), MediaFileKind.Photo, ImportFileStatus.Copied),
            File(Path.Combine(root, "failed"), MediaFileKind.Video, ImportFileStatus.Failed),
            File(" ", MediaFileKind.Video, ImportFileStatus.Copied)
        ];

        // The first boolean asks for proxy jobs and the second for smart-edit jobs; the codec and
        // resolution go into each proxy command.
        var both = HootHootWorkflowQueue.Create(files, true, true, HootHootProxyCodec.ProResProxy, HootHootProxyResolution.Half);
        var proxyOnly = HootHootWorkflowQueue.Create(files, true, false);

        // dayOne sorts first although dayTwo comes first in the input, and each folder's proxy job
        // precedes its smart job: two folders times two jobs gives sequences 1 to 4.
        Assert.Equal(
            [(1, dayOne, "proxy"), (2, dayOne, "smart"), (3, dayTwo, "proxy"), (4, dayTwo, "smart")],
            both.Select(item => (item.Sequence, item.TargetPath, item.Command is HootHootCreateProxyCommand ? "proxy" : "smart")));
        var proxy = Assert.IsType<HootHootCreateProxyCommand>(both[0].Command);
        // No storage location was passed, so the proxy command gets PremierePro.
        Assert.Equal((HootHootProxyCodec.ProResProxy, HootHootProxyResolution.Half, HootHootProxyStorageLocation.PremierePro), (proxy.Codec, proxy.Resolution, proxy.StorageLocation));
        // With proxies only, the same two folders number 1 and 2, with no gaps left for the absent
        // smart jobs.
        Assert.Equal([1, 2], proxyOnly.Select(item => item.Sequence));
        Assert.All(proxyOnly, item => Assert.IsType<HootHootCreateProxyCommand>(item.Command));
        // Asking for neither job kind gives an empty queue.
        Assert.Empty(HootHootWorkflowQueue.Create(files, false, false));
    }

    private static ImportFileResult File(string folder, MediaFileKind kind, ImportFileStatus status) => new()
    {
        SourcePath = "/card/clip",
        DestinationPath = folder,
        DestinationFilePath = Path.Combine(folder.Trim(), "clip"),
        FileName = "clip",
        Kind = kind,
        Status = status,
        CaptureTime = new DateTime(2024, 5, 6),
        CaptureTimeSource = CaptureTimeSource.EmbeddedMetadata,
        Size = 1,
        Message = string.Empty
    };
}
