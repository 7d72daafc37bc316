using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

public static class FolderNaming
{
    public static bool UsesCustomText(FolderNamingPreset preset) => throw new NotImplementedException();

    public static FolderNamingError GetError(FolderNamingPreset preset, string? text) => throw new NotImplementedException();

    public static string Format(FolderNamingPreset preset, string? text, DateTime copyDate, DateTime shootDate) => throw new NotImplementedException();
}
