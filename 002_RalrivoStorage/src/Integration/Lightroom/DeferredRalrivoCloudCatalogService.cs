/*
 * Implements the cloud catalog interface by building the real RalrivoCloudCatalogService only when
 * one of its methods is first called. Every method then forwards its arguments unchanged to that
 * single instance.
 */
namespace Ralrivo.Storage.Integration.Lightroom;

public sealed class DeferredRalrivoCloudCatalogService(Func<string?> tokenProvider) : IRalrivoCloudCatalogService
{
    /// <summary>
    /// Lazy uses its default thread-safe mode, so FromEnvironment runs once even under concurrent
    /// first calls. If it throws, that exception is cached and rethrown on every later call.
    /// </summary>
    private readonly Lazy<RalrivoCloudCatalogService> _service = new(() =>
        RalrivoCloudCatalogService.FromEnvironment(tokenProvider));

    public Task<LightroomCatalogResult> CreateAsync(string folder, IReadOnlyList<Ralrivo.Storage.Models.ImportFileResult> photos,
        LightroomPreset preset, CancellationToken cancellationToken)
        => _service.Value.CreateAsync(folder, photos, preset, cancellationToken);

    public Task<LightroomPreviewPermit> GetPreviewPermitAsync(string catalogPath, CancellationToken cancellationToken)
        => _service.Value.GetPreviewPermitAsync(catalogPath, cancellationToken);

    public Task<RalrivoLightroomAccess> GetAccessAsync(bool refresh, CancellationToken cancellationToken)
        => _service.Value.GetAccessAsync(refresh, cancellationToken);

    public Task<Uri?> CheckoutAsync(string plan, CancellationToken cancellationToken)
        => _service.Value.CheckoutAsync(plan, cancellationToken);

    public Task<Uri?> PortalAsync(CancellationToken cancellationToken)
        => _service.Value.PortalAsync(cancellationToken);
}
