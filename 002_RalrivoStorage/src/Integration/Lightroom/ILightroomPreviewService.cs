/*
 * Adds preview building for a list of catalogs to the shared plugin setup members, with optional
 * progress and cancellation.
 */
namespace Ralrivo.Storage.Integration.Lightroom;

public interface ILightroomPreviewService : ILightroomPluginService
{
    Task<IReadOnlyList<LightroomPreviewResult>> BuildAsync(
        IReadOnlyList<LightroomCatalogResult> catalogs,
        IProgress<LightroomPreviewProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
