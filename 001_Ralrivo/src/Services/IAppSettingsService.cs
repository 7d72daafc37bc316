/*
 * Loads and saves the whole AppSettings object asynchronously, each call accepting an optional
 * cancellation token.
 */
using Ralrivo.Models;

namespace Ralrivo.Services;

public interface IAppSettingsService
{
    Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}
