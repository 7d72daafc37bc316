/*
 * Asynchronously returns the detected storage devices as a read-only list.
 */
using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

public interface IStorageDeviceDetector
{
    Task<IReadOnlyList<StorageDeviceInfo>> DetectAsync(
        CancellationToken cancellationToken = default);
}
