using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Integration.Lightroom;

public sealed class RalrivoCloudCatalogService : IRalrivoCloudCatalogService
{
    public static RalrivoCloudCatalogService FromEnvironment(Func<string?> tokenProvider) => throw new NotImplementedException();

    public Task<LightroomCatalogResult> CreateAsync(string folder, IReadOnlyList<ImportFileResult> photos, LightroomPreset preset, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<LightroomPreviewPermit> GetPreviewPermitAsync(string catalogPath, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<RalrivoLightroomAccess> GetAccessAsync(bool refresh, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<Uri> CheckoutAsync(string plan, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<Uri> PortalAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
}
