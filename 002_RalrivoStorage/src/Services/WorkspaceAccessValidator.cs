namespace Ralrivo.Storage.Services;

public sealed class WorkspaceAccessValidator : IWorkspaceAccessValidator
{
    public Task<WorkspaceAccessCheckResult> ValidateAsync(string path, CancellationToken cancellationToken = default)
        => throw new NotImplementedException();
}
