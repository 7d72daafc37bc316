/*
 * Folder naming layouts with explicit values. CopyAndShootDate is zero and is therefore the
 * default.
 */
namespace Ralrivo.Storage.Models;

public enum FolderNamingPreset
{
    CopyAndShootDate = 0,
    ShootDate = 1,
    CompactShootDate = 2,
    ShootDateAndName = 3,
    NameAndShootDate = 4,
    CopyNameAndShootDate = 5
}
