namespace Ralrivo.Storage.Integration.Lightroom;

/// <summary>
/// The photos previously exported into a Lightroom catalog, plus the settings the
/// catalog was read with.
/// </summary>
/// <param name="PhotoFolder">The configured photo folder.</param>
/// <param name="CatalogPath">The <c>.lrcat</c> file that was read.</param>
/// <param name="PresetName">The configured preset name, if any.</param>
/// <param name="Photos">The photos known to the catalog.</param>
public sealed record LightroomCatalogManifest(
    string PhotoFolder,
    string CatalogPath,
    string? PresetName,
    IReadOnlyList<LightroomCatalogPhoto> Photos)
{
    /// <summary>
    /// Whether the catalog's root-folder and file paths are case-sensitive.
    /// </summary>
    public bool PathsCaseSensitive { get; init; }

    /// <summary>
    /// Every recorded absolute photo path.
    /// </summary>
    public IReadOnlyList<string> PhotoPaths { get; init; }
}

/// <summary>
/// Catalog export state plus the newly added photo paths.
/// </summary>
/// <param name="TotalPhotoCount">Every photo row in the catalog, including those just inserted this run.</param>
/// <param name="AddedPaths">Photo paths inserted into the catalog during this run.</param>
public sealed record LightroomCatalogUpdate(int TotalPhotoCount, IReadOnlyList<string> AddedPaths);
