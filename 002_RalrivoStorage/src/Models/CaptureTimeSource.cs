/*
 * Records where a capture time came from. EmbeddedMetadata is zero and is the default.
 */
namespace Ralrivo.Storage.Models;

public enum CaptureTimeSource
{
    EmbeddedMetadata,
    FileSystemFallback
}
