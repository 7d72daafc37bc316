namespace Ralrivo.Storage.Services;

public sealed record WorkspaceAccessCheckResult(
    string Path,
    bool Exists,
    bool CanRead,
    bool CanWrite,
    string ErrorMessage)
{
    public bool IsReady => Exists && CanRead && CanWrite;
}
