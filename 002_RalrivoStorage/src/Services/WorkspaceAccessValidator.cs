namespace Ralrivo.Storage.Services;

public sealed class WorkspaceAccessValidator : IWorkspaceAccessValidator
{
    /// <summary>
    /// A missing folder is made; the folder is then listed and a probe file is written and deleted
    /// in it. The checks run off the calling thread because a disconnected share can stall them.
    /// A malformed path throws (ArgumentException and its kin, as Path.GetFullPath does); every
    /// other failure comes back as a result whose ErrorMessage says what went wrong.
    /// </summary>
    public Task<WorkspaceAccessCheckResult> ValidateAsync(string path, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
            return Task.FromResult(new WorkspaceAccessCheckResult(path ?? string.Empty, false, false, false, "No folder was given."));
        var fullPath = Path.GetFullPath(path.Trim());
        return Task.Run(() => Validate(fullPath, cancellationToken), cancellationToken);
    }

    private static WorkspaceAccessCheckResult Validate(string fullPath, CancellationToken cancellationToken)
    {
        if (File.Exists(fullPath))
            return new WorkspaceAccessCheckResult(fullPath, false, false, false, $"{fullPath} is a file, not a folder.");

        try
        {
            Directory.CreateDirectory(fullPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new WorkspaceAccessCheckResult(fullPath, false, false, false, $"The folder {fullPath} does not exist and could not be created: {exception.Message}");
        }

        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            using var entries = Directory.EnumerateFileSystemEntries(fullPath).GetEnumerator();
            entries.MoveNext();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new WorkspaceAccessCheckResult(fullPath, true, false, false, $"The folder {fullPath} can't be read: {exception.Message}");
        }

        cancellationToken.ThrowIfCancellationRequested();
        var probe = Path.Combine(fullPath, $".ralrivo-write-test-{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.WriteByte(0);
                stream.Flush(true);
            }
            File.Delete(probe);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(probe); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return new WorkspaceAccessCheckResult(fullPath, true, true, false, $"The folder {fullPath} can't be written: {exception.Message}");
        }

        return new WorkspaceAccessCheckResult(fullPath, true, true, true, string.Empty);
    }
}
