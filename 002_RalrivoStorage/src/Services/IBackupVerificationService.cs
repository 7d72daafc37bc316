/*
 * Contract for verifying a backup against a request, with optional progress reporting and
 * cancellation that defaults to none.
 */
using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

public interface IBackupVerificationService
{
    Task<BackupVerificationResult> VerifyAsync(
        BackupVerificationRequest request,
        IProgress<BackupVerificationProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
