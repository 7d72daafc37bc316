/*
 * Single entry point for running a smart import, with optional progress reporting and one returned
 * result.
 */
using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

public interface ISmartImportService
{
    Task<SmartImportResult> ImportAsync(
        SmartImportRequest request,
        IProgress<SmartImportProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
