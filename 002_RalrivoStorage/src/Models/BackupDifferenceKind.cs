/*
 * Kinds of difference between a source and its backup. MissingFromBackup is zero and is the
 * default.
 */
namespace Ralrivo.Storage.Models;

public enum BackupDifferenceKind
{
    MissingFromBackup,
    ExtraInBackup,
    SizeMismatch,
    ContentMismatch,
    ReadError
}
