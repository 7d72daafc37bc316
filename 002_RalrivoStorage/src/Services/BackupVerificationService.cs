using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

public sealed class BackupVerificationService : IBackupVerificationService
{
    public Task<BackupVerificationResult> VerifyAsync(BackupVerificationRequest request, IProgress<BackupVerificationProgress>? progress = null, CancellationToken cancellationToken = default)
        => throw new NotImplementedException();
}
