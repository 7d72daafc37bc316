/*
 * Immutable import request gathering source roots, photo and video workspace and backup
 * destinations, folder naming, and optional Lightroom and proxy steps. Only the two workspace
 * paths are required.
 */
using Ralrivo.Storage.Integration;

namespace Ralrivo.Storage.Models;

public sealed record SmartImportRequest
{
    /// <summary>
    /// Both a single root and a list are accepted; callers must decide which one wins when both are
    /// set.
    /// </summary>
    public string SourceRootPath { get; init; } = string.Empty;

    public IReadOnlyList<string> SourceRootPaths { get; init; } = [];

    public required string PhotoWorkspacePath { get; init; }

    public required string VideoWorkspacePath { get; init; }

    /// <summary>
    /// Empty backup paths are the default, so an unset backup destination is an empty string, never
    /// null.
    /// </summary>
    public string PhotoBackupPath { get; init; } = string.Empty;

    public string VideoBackupPath { get; init; } = string.Empty;

    /// <summary>
    /// The initializer runs at each construction, giving that moment's local date at midnight
    /// unless set.
    /// </summary>
    public DateTime ImportDate { get; init; } = DateTime.Today;

    /// <summary>
    /// Left unset, this takes the enum's zero value.
    /// </summary>
    public FolderNamingPreset FolderNamingPreset { get; init; }

    public string FolderCustomText { get; init; } = string.Empty;

    public bool CreateLightroomCatalog { get; init; }

    public bool BuildLightroomPreviews { get; init; }

    public bool ExportLightroomJpg { get; init; }

    public string LightroomPresetPath { get; init; } = string.Empty;

    public bool CreateProxy { get; init; }

    public bool CreateSmartEdit { get; init; }

    public HootHootProxyCodec ProxyCodec { get; init; }

    public HootHootProxyResolution ProxyResolution { get; init; }

    public HootHootProxyStorageLocation ProxyStorageLocation { get; init; }
}
