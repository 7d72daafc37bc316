using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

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
