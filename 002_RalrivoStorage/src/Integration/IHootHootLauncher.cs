/*
 * Public contract for finding, installing, launching and sending workflow commands to HootHoot,
 * plus an internal helper used around a process launch. Every async member takes an optional
 * cancellation token.
 */
namespace Ralrivo.Storage.Integration;

public interface IHootHootLauncher
{
    /// <summary>
    /// Null when HootHoot isn't installed.
    /// </summary>
    string? GetInstalledExecutablePath();

    Task LaunchAsync(CancellationToken cancellationToken = default);

    Task LaunchInstallerAsync(CancellationToken cancellationToken = default);

    Task LaunchWorkflowAsync(
        HootHootWorkflowCommand command,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// ApplyTo edits a ProcessStartInfo in place, and WaitAsync can be cancelled. Because the type is
/// IAsyncDisposable, it should be released with DisposeAsync or await using.
/// </summary>
internal interface IWorkflowCommandAcceptance : IAsyncDisposable
{
    void ApplyTo(System.Diagnostics.ProcessStartInfo startInfo);

    Task WaitAsync(CancellationToken cancellationToken);
}
