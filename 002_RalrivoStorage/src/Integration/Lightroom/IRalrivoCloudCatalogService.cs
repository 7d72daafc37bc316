/*
 * Contract for cloud-backed catalog work: creating a catalog from imported photos and a preset,
 * getting a preview permit for a catalog path, reading access with an optional refresh, and
 * resolving checkout and portal addresses. Unlike its sibling services, every method here requires
 * an explicit CancellationToken.
 */
using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Integration.Lightroom;

public interface IRalrivoCloudCatalogService
{
    Task<LightroomCatalogResult> CreateAsync(
        string folder,
        IReadOnlyList<ImportFileResult> photos,
        LightroomPreset preset,
        CancellationToken cancellationToken);

    Task<LightroomPreviewPermit> GetPreviewPermitAsync(
        string catalogPath,
        CancellationToken cancellationToken);

    Task<RalrivoLightroomAccess> GetAccessAsync(
        bool refresh,
        CancellationToken cancellationToken);

    Task<Uri> CheckoutAsync(string plan, CancellationToken cancellationToken);

    Task<Uri> PortalAsync(CancellationToken cancellationToken);
}
