namespace Ralrivo.Storage.Integration.Lightroom;

/// <summary>
/// Represents the outcome of a Lightroom catalog analysis.
/// </summary>
public sealed record LightroomCatalogResult(
    string CatalogPath,
    LightroomCatalogStatus Status,
    int PhotoCount,
    string Error = ""
)
{
    /// <summary>
    /// Photo paths that were newly added to this catalog.
    /// </summary>
    public IReadOnlyList<string> AddedPhotoPaths { get; init; }

    /// <summary>
    /// Total number of photos listed in the catalog (regardless of whether already known).
    /// </summary>
    public int TotalPhotoCount { get; init; }

    /// <summary>
    /// True only for Created or Updated; it reads Status alone, not AddedPhotoPaths or the counts, so
    /// AlreadyExists and Failed always give false.
    /// </summary>
    public bool HasNewPhotos =>
        Status is LightroomCatalogStatus.Created or LightroomCatalogStatus.Updated;
}
