/*
 * Pairs each kind of media file's workspace path with its backup path, all gathered into one
 * verification request.
 */
namespace Ralrivo.Storage.Models;

public sealed record BackupVerificationPair(
    MediaFileKind Kind,
    string WorkspacePath,
    string BackupPath);

public sealed record BackupVerificationRequest
{
    public required IReadOnlyList<BackupVerificationPair> Pairs { get; init; }
}
