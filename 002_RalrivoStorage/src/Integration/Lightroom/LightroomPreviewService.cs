namespace Ralrivo.Storage.Integration.Lightroom;

public sealed class LightroomPreviewService(IRalrivoCloudCatalogService? cloudCatalogs = null) : ILightroomPreviewService
{
    public LightroomPreviewSetup CheckSetup() => throw new NotImplementedException();

    public string? PreparePlugin() => throw new NotImplementedException();

    public Task OpenLightroomAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task<IReadOnlyList<LightroomPreviewResult>> BuildAsync(IReadOnlyList<LightroomCatalogResult> catalogs, IProgress<LightroomPreviewProgress>? progress = null, CancellationToken cancellationToken = default)
        => throw new NotImplementedException();
}
