/*
 * Checks a workspace path asynchronously and returns a structured access result rather than a
 * simple flag.
 */
using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

public interface IWorkspaceAccessValidator
{
    Task<WorkspaceAccessCheckResult> ValidateAsync(
        string path,
        CancellationToken cancellationToken = default);
}
