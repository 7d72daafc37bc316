/*
 * Device classification enums. Unknown is 10, not zero, so a default StorageCategory is SdCard and
 * a default DetectionConfidence is High.
 */
namespace Ralrivo.Storage.Models;

public enum StorageCategory
{
    SdCard,
    CompactFlash,
    UsbRemovable,
    OtherRemovable,
    Fixed,
    Optical,
    Network,
    RamDisk,
    CloudStorage,
    VirtualStorage,
    Unknown
}

public enum DetectionConfidence
{
    High,
    Medium,
    Low,
    NotApplicable
}
