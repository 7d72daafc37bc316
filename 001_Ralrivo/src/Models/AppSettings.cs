using Ralrivo.Storage.Integration;
using Ralrivo.Storage.Models;

namespace Ralrivo.Models;

/// <summary>
/// Everything the program saves between runs. A missing settings file means these defaults:
/// no folders chosen, English, no workflows, ProRes Proxy at half resolution stored for Premiere Pro.
/// </summary>
public sealed record AppSettings
{
    public string PhotoWorkspacePath { get; init; } = string.Empty;

    public string VideoWorkspacePath { get; init; } = string.Empty;

    public string PhotoBackupPath { get; init; } = string.Empty;

    public string VideoBackupPath { get; init; } = string.Empty;

    public string LanguageCode { get; init; } = "en-US";

    public FolderNamingPreset FolderNamingPreset { get; init; }

    public string FolderCustomText { get; init; } = string.Empty;

    /// <summary>
    /// An empty path means no Lightroom develop preset.
    /// </summary>
    public string LightroomPresetPath { get; init; } = string.Empty;

    public bool CreateProxy { get; init; }

    public bool CreateSmartEdit { get; init; }

    public bool CreateLightroomCatalog { get; init; }

    public bool BuildLightroomPreviews { get; init; }

    public bool ExportLightroomJpg { get; init; }

    public HootHootProxyCodec ProxyCodec { get; init; } = HootHootProxyCodec.ProResProxy;

    public HootHootProxyResolution ProxyResolution { get; init; } = HootHootProxyResolution.Half;

    public HootHootProxyStorageLocation ProxyStorageLocation { get; init; } = HootHootProxyStorageLocation.PremierePro;
}
