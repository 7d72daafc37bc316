using Ralrivo.Storage.Integration;
using Ralrivo.Storage.Integration.Lightroom;
using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

public sealed class SmartImportService(
    IMediaMetadataReader metadataReader,
    ILightroomPreviewService? lightroomPreviews = null,
    IHootHootLauncher? hootHootLauncher = null,
    ILightroomExportService? lightroomExports = null,
    IRalrivoCloudCatalogService? cloudCatalogs = null) : ISmartImportService
{
    public Task<SmartImportResult> ImportAsync(SmartImportRequest request, IProgress<SmartImportProgress>? progress = null, CancellationToken cancellationToken = default)
        => throw new NotImplementedException();
}
