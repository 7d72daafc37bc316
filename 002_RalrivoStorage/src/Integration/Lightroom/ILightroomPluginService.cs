/*
 * Shared setup members inherited by both the Lightroom export and preview service contracts.
 */
namespace Ralrivo.Storage.Integration.Lightroom;

public interface ILightroomPluginService
{
    LightroomPreviewSetup CheckSetup();

    string? PreparePlugin();

    Task OpenLightroomAsync(CancellationToken cancellationToken = default);
}
