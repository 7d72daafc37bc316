/*
 * Result of CheckSetup. The values are implicit, so Ready is zero and is the default.
 */
namespace Ralrivo.Storage.Integration.Lightroom;

public enum LightroomPreviewSetupStatus
{
    Ready,
    LightroomMissing,
    PluginMissing,
    PluginNotRunning
}
