namespace Ralrivo.Storage.Integration.Lightroom;

public sealed class LightroomExportService : ILightroomExportService
{
    public static bool IsBundled => throw new NotImplementedException();

    public LightroomPreviewSetup CheckSetup() => throw new NotImplementedException();

    public string? PreparePlugin() => throw new NotImplementedException();

    public Task OpenLightroomAsync(CancellationToken cancellationToken = default) => throw new NotImplementedException();

    public Task<IReadOnlyList<LightroomExportResult>> ExportAsync(IReadOnlyList<LightroomCatalogResult> catalogs, IProgress<LightroomExportProgress>? progress = null, CancellationToken cancellationToken = default)
        => throw new NotImplementedException();
}
