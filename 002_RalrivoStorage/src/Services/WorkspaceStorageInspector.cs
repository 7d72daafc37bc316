namespace Ralrivo.Storage.Services;

public sealed record WorkspaceStorageInfo(string RootPath, long? TotalBytes, long? AvailableBytes);

public static class WorkspaceStorageInspector
{
    public static WorkspaceStorageInfo? TryInspect(string path) => throw new NotImplementedException();
}
