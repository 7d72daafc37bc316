using Ralrivo.Storage.Models;

namespace Ralrivo.Models;

/// <summary>
/// One entry of the folder naming list: the preset and its name in the current language.
/// </summary>
public sealed record FolderNamingOption(FolderNamingPreset Preset, string DisplayName);
