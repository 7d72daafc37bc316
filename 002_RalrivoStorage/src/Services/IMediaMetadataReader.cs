/*
 * Synchronously reads metadata for one file path, given its already-known media kind.
 */
using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

public interface IMediaMetadataReader
{
    MediaFileMetadata Read(string path, MediaFileKind kind);
}
