/*
 * Immutable per-source-root totals of photo, video and audio counts and byte sizes.
 */
namespace Ralrivo.Storage.Models;

public sealed record SourceMediaSummary(
    string SourceRootPath,
    int PhotoCount,
    int VideoCount,
    long PhotoBytes,
    long VideoBytes)
{
    public int AudioCount { get; init; }

    public long AudioBytes { get; init; }
}
