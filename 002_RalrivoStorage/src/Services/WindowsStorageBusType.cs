/*
 * Bus types backed by uint with explicit hex values, so a raw numeric bus type can be cast
 * directly to a named member. A number without a member, such as 0x15, still casts but matches no
 * name.
 */
namespace Ralrivo.Storage.Services;

internal enum WindowsStorageBusType : uint
{
    Unknown = 0x00u,
    Scsi = 0x01u,
    Atapi = 0x02u,
    Ata = 0x03u,
    Ieee1394 = 0x04u,
    Ssa = 0x05u,
    Fibre = 0x06u,
    Usb = 0x07u,
    Raid = 0x08u,
    Iscsi = 0x09u,
    Sas = 0x0Au,
    Sata = 0x0Bu,
    Sd = 0x0Cu,
    Mmc = 0x0Du,
    Virtual = 0x0Eu,
    FileBackedVirtual = 0x0Fu,
    Spaces = 0x10u,
    Nvme = 0x11u,
    Scm = 0x12u,
    Ufs = 0x13u,
    Max = 0x14u,
    MaxReserved = 0x7Fu
}
