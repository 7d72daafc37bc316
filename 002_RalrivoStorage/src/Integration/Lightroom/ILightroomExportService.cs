/*
 * Adds catalog export to the shared plugin setup members, with optional progress reporting and
 * cancellation.
 */
namespace Ralrivo.Storage.Integration.Lightroom;

public interface ILightroomExportService : ILightroomPluginService
{
    Task<IReadOnlyList<LightroomExportResult>> ExportAsync(
        IReadOnlyList<LightroomCatalogResult> catalogs,
        IProgress<LightroomExportProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
