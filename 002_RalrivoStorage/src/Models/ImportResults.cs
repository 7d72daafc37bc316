/*
 * Per-file import outcome and media classification. Audio is listed after Other, so its implicit
 * value is 3.
 */
namespace Ralrivo.Storage.Models;

public enum ImportFileStatus
{
    Copied,
    AlreadyExists,
    Failed
}

public enum MediaFileKind
{
    Photo,
    Video,
    Other,
    Audio
}
