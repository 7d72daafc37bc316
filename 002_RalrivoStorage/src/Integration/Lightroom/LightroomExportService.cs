namespace Ralrivo.Storage.Integration.Lightroom;

/// <summary>
/// Exports each catalog's photos as JPG files through the Ralrivo plug-in in Lightroom Classic, into
/// a "JPG" folder beside the catalog; the exchange with the plug-in is described at the top of
/// LightroomPluginExchange.cs.
/// </summary>
public sealed class LightroomExportService : ILightroomExportService
{
    private LightroomPluginExchange? _exchange;

    public LightroomExportService()
    {
    }

    internal LightroomExportService(ILightroomPreviewHost host, string exchangeFolder)
    {
        _exchange = new LightroomPluginExchange(host, exchangeFolder);
    }

    /// <summary>
    /// The export part of the plug-in is its own script; the program may ship without it.
    /// </summary>
    public static bool IsBundled => File.Exists(Path.Combine(LightroomPluginExchange.BundledPluginFolder, "RalrivoExport.lua"));

    private LightroomPluginExchange Exchange => _exchange ??= LightroomPluginExchange.CreateDefault();

    public LightroomPreviewSetup CheckSetup() => Exchange.CheckSetup();

    public string? PreparePlugin() => Exchange.PreparePlugin();

    public Task OpenLightroomAsync(CancellationToken cancellationToken = default) => Exchange.OpenLightroomAsync(cancellationToken);

    /// <summary>
    /// Like BuildAsync, a failing catalog gives a failed result and the next one still runs.
    /// </summary>
    public async Task<IReadOnlyList<LightroomExportResult>> ExportAsync(IReadOnlyList<LightroomCatalogResult> catalogs, IProgress<LightroomExportProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(catalogs);
        var results = new List<LightroomExportResult>();
        foreach (var catalog in catalogs)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var outputFolder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(catalog.CatalogPath))!, "JPG");
            try
            {
                var report = await Exchange.RunAsync(
                    "export",
                    catalog.CatalogPath,
                    string.Empty,
                    outputFolder,
                    step => progress?.Report(new LightroomExportProgress(step.Stage, catalog.CatalogPath, step.Exported, step.Total)),
                    cancellationToken);
                progress?.Report(new LightroomExportProgress("done", catalog.CatalogPath, report.Exported, report.Total));
                results.Add(new LightroomExportResult(catalog.CatalogPath, outputFolder, report.Exported, report.Succeeded, report.Error));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                results.Add(new LightroomExportResult(catalog.CatalogPath, outputFolder, 0, false, exception.Message));
            }
        }

        return results;
    }
}
