/*
 * Carries Lightroom catalog results, preview results and post-import tasks together as one
 * immutable record of read-only lists.
 */
using Ralrivo.Storage.Integration.Lightroom;
using Ralrivo.Storage.Services;
using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

internal sealed record PostImportQueueResult(
    IReadOnlyList<LightroomCatalogResult> Catalogs,
    IReadOnlyList<LightroomPreviewResult> Previews,
    IReadOnlyList<PostImportTask> Tasks)
{
}
