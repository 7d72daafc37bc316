using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

internal sealed record ClassificationResult(StorageCategory Category, DetectionConfidence Confidence, string Evidence);

internal sealed record VirtualStorageDetection(StorageCategory Category, string Provider, string Evidence);

/// <summary>
/// What macOS's disk tool reports for the device behind one volume.
/// </summary>
internal sealed record MacStorageProbe(
    string Protocol,
    string? Vendor,
    string? Model,
    string? MediaName,
    string? BsdName,
    bool IsRemovable,
    bool IsDeviceHotPlug,
    bool IsVolumeNetwork,
    string Message)
{
    public string? Product => Model ?? MediaName;
}
