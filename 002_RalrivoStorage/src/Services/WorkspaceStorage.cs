using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

public static class NetworkPathDetector
{
    public static bool IsNetworkPath(string path) => throw new NotImplementedException();
}

public sealed record WorkspaceStorageInfo(string RootPath, long? TotalBytes, long? AvailableBytes);

public static class WorkspaceStorageInspector
{
    public static WorkspaceStorageInfo? TryInspect(string path) => throw new NotImplementedException();
}

public static class KeepAwake
{
    public static IDisposable Acquire(string reason) => throw new NotImplementedException();
}

public sealed class InsufficientWorkspaceSpaceException(
    string workspacePath,
    MediaFileKind workspaceKind,
    long requiredBytes,
    long availableBytes) : IOException($"Not enough free space in {workspacePath}.")
{
    public string WorkspacePath { get; } = workspacePath;

    public MediaFileKind WorkspaceKind { get; } = workspaceKind;

    public long RequiredBytes { get; } = requiredBytes;

    public long AvailableBytes { get; } = availableBytes;

    public long MissingBytes => Math.Max(0, RequiredBytes - AvailableBytes);
}

public static class FolderNaming
{
    public static bool UsesCustomText(FolderNamingPreset preset) => throw new NotImplementedException();

    public static FolderNamingError GetError(FolderNamingPreset preset, string? text) => throw new NotImplementedException();

    public static string Format(FolderNamingPreset preset, string? text, DateTime copyDate, DateTime shootDate) => throw new NotImplementedException();
}
