namespace Ralrivo.Storage.Integration.Lightroom;

/// <summary>
/// Builds standard and smart previews for each catalog through the Ralrivo plug-in in Lightroom
/// Classic; the exchange with the plug-in is described at the top of LightroomPluginExchange.cs.
/// </summary>
public sealed class LightroomPreviewService(IRalrivoCloudCatalogService? cloudCatalogs = null) : ILightroomPreviewService
{
    private LightroomPluginExchange? _exchange;

    internal LightroomPreviewService(ILightroomPreviewHost host, string exchangeFolder, IRalrivoCloudCatalogService? cloudCatalogs = null)
        : this(cloudCatalogs)
    {
        _exchange = new LightroomPluginExchange(host, exchangeFolder);
    }

    private LightroomPluginExchange Exchange => _exchange ??= LightroomPluginExchange.CreateDefault();

    public LightroomPreviewSetup CheckSetup() => Exchange.CheckSetup();

    public string? PreparePlugin() => Exchange.PreparePlugin();

    public Task OpenLightroomAsync(CancellationToken cancellationToken = default) => Exchange.OpenLightroomAsync(cancellationToken);

    /// <summary>
    /// A catalog that fails (no permit, Lightroom missing or closed, the plug-in's error) gives a
    /// failed result and the next catalog still runs; only cancellation stops the whole call.
    /// </summary>
    public async Task<IReadOnlyList<LightroomPreviewResult>> BuildAsync(IReadOnlyList<LightroomCatalogResult> catalogs, IProgress<LightroomPreviewProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(catalogs);
        var results = new List<LightroomPreviewResult>();
        foreach (var catalog in catalogs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Without a cloud service (the main window's own instance) there is no permit to ask for.
                var permit = cloudCatalogs is null
                    ? null
                    : await cloudCatalogs.GetPreviewPermitAsync(catalog.CatalogPath, cancellationToken);
                var report = await Exchange.RunAsync(
                    "preview",
                    catalog.CatalogPath,
                    permit?.PermitId ?? string.Empty,
                    string.Empty,
                    step => progress?.Report(new LightroomPreviewProgress(step.Stage, catalog.CatalogPath, step.Standard, step.Smart, step.Total)),
                    cancellationToken);
                progress?.Report(new LightroomPreviewProgress("done", catalog.CatalogPath, report.Standard, report.Smart, report.Total));
                results.Add(new LightroomPreviewResult(catalog.CatalogPath, report.Standard, report.Smart, report.Succeeded, report.Error));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                results.Add(new LightroomPreviewResult(catalog.CatalogPath, 0, 0, false, exception.Message));
            }
        }

        return results;
    }
}
