// Stand-in for a camera memory card, which this machine does not have. It is compiled into the
// program only with -p:RalrivoStandIns=true. Besides what the real StorageDeviceDetector finds, it
// reports every folder named in the environment variable RALRIVO_STANDIN_CARDS (paths separated by
// Path.PathSeparator, ':' on Linux/macOS, ';' on Windows) as a mounted SD memory card whose root is
// that folder and whose capacity is the size of the files in it.
using Ralrivo.Storage.Models;
using Ralrivo.Storage.Services;

namespace Ralrivo.Stubs.Devices;

public sealed class StandInStorageDeviceDetector(IStorageDeviceDetector realDetector) : IStorageDeviceDetector
{
    public const string CardsVariable = "RALRIVO_STANDIN_CARDS";

    public StandInStorageDeviceDetector()
        : this(new StorageDeviceDetector())
    {
    }

    /// <summary>
    /// The variable is read on every scan, so folders can come and go like cards being inserted
    /// and removed. A named folder that does not exist is reported as a card that is not ready.
    /// </summary>
    public async Task<IReadOnlyList<StorageDeviceInfo>> DetectAsync(CancellationToken cancellationToken = default)
    {
        var devices = (await realDetector.DetectAsync(cancellationToken)).ToList();
        var folders = (Environment.GetEnvironmentVariable(CardsVariable) ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var folder in folders)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
            var exists = Directory.Exists(rootPath);
            var usedBytes = exists
                ? new DirectoryInfo(rootPath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length)
                : (long?)null;
            devices.Add(new StorageDeviceInfo
            {
                RootPath = rootPath,
                VolumeLabel = Path.GetFileName(rootPath),
                FileSystem = "exFAT",
                DriveType = DriveType.Removable,
                IsReady = exists,
                Category = StorageCategory.SdCard,
                Confidence = DetectionConfidence.High,
                BusType = "SD",
                IsMediaRemovable = true,
                IsDeviceHotPlug = true,
                Evidence = $"Stand-in card from {CardsVariable}",
                TotalBytes = usedBytes,
                AvailableBytes = null
            });
        }

        return devices;
    }
}
