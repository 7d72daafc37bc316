using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Ralrivo.Shared.Authentication;
using Ralrivo.Storage.Authentication;

namespace Ralrivo.Authentication;

/// <summary>
/// Signs in with Entra External ID, exchanges the Entra token for a Ralrivo service session,
/// keeps that session alive with heartbeats and ends it on sign-out.
/// </summary>
public sealed class EntraExternalIdAuthenticationService : IEntraAuthenticationService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly IEntraTokenProvider _tokens;
    private readonly HttpClient _http;
    private readonly Uri _serviceUri;
    private readonly string _storageDirectory;
    private readonly RememberedLoginClient? _remembered;
    private readonly TimeSpan? _heartbeatInterval;
    private readonly object _monitorGate = new();
    private RalrivoSession? _session;
    private CancellationTokenSource? _monitorCancellation;
    private Task? _monitor;

    public event EventHandler<SessionInvalidatedEventArgs>? SessionInvalidated;

    /// <summary>
    /// Tests pass their own token provider, and may shorten the heartbeat interval the service names.
    /// </summary>
    internal EntraExternalIdAuthenticationService(EntraExternalIdOptions options, IEntraTokenProvider tokens, HttpClient http, TimeSpan? heartbeatInterval = null)
    {
        _tokens = tokens;
        _heartbeatInterval = heartbeatInterval;
        _http = http;
        // The trailing slash makes relative request paths append to the base path.
        _serviceUri = new Uri(options.ServiceUri.AbsoluteUri.TrimEnd('/') + "/");
        _storageDirectory = options.StorageDirectory;
        Directory.CreateDirectory(_storageDirectory);
        try
        {
            _remembered = new RememberedLoginClient(http, _serviceUri, EntraExternalIdOptions.Product, GetInstallationIdAsync, _storageDirectory);
        }
        catch (PlatformNotSupportedException)
        {
            // Remembered sign-in needs Windows or macOS protection; elsewhere nothing is remembered.
            _remembered = null;
        }
    }

    /// <summary>
    /// A build with the stand-ins (RALRIVO_STAND_INS) asks for an e-mail instead of signing in with Entra.
    /// </summary>
    public static async Task<EntraExternalIdAuthenticationService> CreateAsync(EntraExternalIdOptions options, CancellationToken cancellationToken)
    {
#if RALRIVO_STAND_INS
        IEntraTokenProvider tokens = new StandInEntraTokenProvider(options.StorageDirectory);
#else
        IEntraTokenProvider tokens = await MsalEntraTokenProvider.CreateAsync(options, cancellationToken);
#endif
        return new EntraExternalIdAuthenticationService(options, tokens, new HttpClient { Timeout = TimeSpan.FromSeconds(30) });
    }

    public string? GetSessionAccessToken() => Volatile.Read(ref _session)?.AccessToken;

    /// <summary>
    /// The remembered session comes first; without one, a silent Entra token for the last
    /// signed-in account is exchanged for a new session. Null when neither is there.
    /// </summary>
    public async Task<AuthenticatedAccount?> TryRestoreSessionAsync(CancellationToken cancellationToken = default)
    {
        var accountId = ReadLastAccountId();
        if (_remembered is not null)
        {
            try
            {
                var session = await _remembered.RestoreAsync<RalrivoSession>(cancellationToken);
                if (session is not null)
                {
                    Volatile.Write(ref _session, session);
                    return ToAccount(session, accountId ?? string.Empty, session.Username ?? string.Empty, session.TenantId ?? string.Empty, session.AccessTokenExpiresAtUtc);
                }
            }
            catch (Exception exception) when (exception is RememberedLoginException or InvalidDataException or JsonException)
            {
                // A refused or unreadable remembered session falls back to the silent Entra token.
            }
        }

        if (accountId is null)
            return null;
        var token = await _tokens.GetSilentAsync(accountId, cancellationToken);
        return token is null ? null : await ExchangeAsync(token, cancellationToken);
    }

    public async Task<AuthenticationAttempt> AuthenticateAsync(EntraAuthenticationIntent intent, CancellationToken cancellationToken = default)
    {
        try
        {
            var token = await _tokens.GetInteractiveAsync(intent, cancellationToken);
            if (token is null)
                return cancellationToken.IsCancellationRequested ? AuthenticationAttempt.CallerCancelled() : AuthenticationAttempt.UserCancelled();
            return AuthenticationAttempt.Succeeded(await ExchangeAsync(token, cancellationToken));
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return AuthenticationAttempt.CallerCancelled();
        }
    }

    /// <summary>
    /// Heartbeats go out after the interval the service last named. A 401/403 ends the session
    /// with the service's code; when the service cannot be reached, the heartbeat is retried until
    /// the lease runs out, which ends the session with SESSION_LEASE_EXPIRED.
    /// </summary>
    public void StartSessionMonitoring()
    {
        var session = Volatile.Read(ref _session);
        if (session is null)
            return;
        lock (_monitorGate)
        {
            _monitorCancellation?.Cancel();
            var cancellation = new CancellationTokenSource();
            _monitorCancellation = cancellation;
            _monitor = Task.Run(() => MonitorAsync(session, cancellation.Token));
        }
    }

    public async Task StopSessionMonitoringAsync()
    {
        CancellationTokenSource? cancellation;
        Task? monitor;
        lock (_monitorGate)
        {
            (cancellation, monitor) = (_monitorCancellation, _monitor);
            _monitorCancellation = null;
            _monitor = null;
        }
        if (cancellation is null || monitor is null)
            return;
        cancellation.Cancel();
        try
        {
            await monitor;
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            cancellation.Dispose();
        }
    }

    /// <summary>
    /// The caches are cleared even when the service cannot end the session; its error is then rethrown.
    /// </summary>
    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        await StopSessionMonitoringAsync();
        var session = Interlocked.Exchange(ref _session, null);
        try
        {
            if (session is not null)
            {
                using var response = await SendAsync("auth/sessions/sign-out", session.AccessToken, null, cancellationToken);
                if (!response.IsSuccessStatusCode)
                    throw await ToExceptionAsync(response, cancellationToken);
            }
        }
        finally
        {
            if (_remembered is not null)
                await _remembered.ClearAsync(CancellationToken.None);
            await _tokens.ClearAsync(CancellationToken.None);
            File.Delete(LastAccountPath);
        }
    }

    private async Task<AuthenticatedAccount> ExchangeAsync(EntraAccessToken token, CancellationToken cancellationToken)
    {
        var body = new { installationId = await GetInstallationIdAsync(cancellationToken), product = EntraExternalIdOptions.Product, deviceName = Environment.MachineName };
        using var response = await SendAsync("auth/sessions", token.AccessToken, body, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw await ToExceptionAsync(response, cancellationToken);
        var session = await response.Content.ReadFromJsonAsync<RalrivoSession>(Json, cancellationToken);
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
            throw new InvalidDataException("The Ralrivo service answered the sign-in without a session.");

        Volatile.Write(ref _session, session);
        await File.WriteAllTextAsync(LastAccountPath, token.AccountId, cancellationToken);
        if (_remembered is not null)
            await _remembered.SaveSessionAsync(session, cancellationToken);
        var username = string.IsNullOrWhiteSpace(session.Username) ? token.Username : session.Username;
        return ToAccount(session, token.AccountId, username, token.TenantId, token.ExpiresOn);
    }

    private async Task MonitorAsync(RalrivoSession session, CancellationToken cancellationToken)
    {
        var wait = HeartbeatWait(session.HeartbeatAfterSeconds);
        var leaseExpires = session.LeaseExpiresAtUtc;
        while (true)
        {
            await Task.Delay(wait, cancellationToken);
            try
            {
                using var response = await SendAsync("auth/sessions/heartbeat", session.AccessToken, null, cancellationToken);
                if (response.IsSuccessStatusCode)
                {
                    var heartbeat = await response.Content.ReadFromJsonAsync<SessionHeartbeat>(Json, cancellationToken);
                    leaseExpires = heartbeat?.LeaseExpiresAtUtc ?? leaseExpires;
                    wait = HeartbeatWait(heartbeat?.HeartbeatAfterSeconds ?? 0);
                    continue;
                }
                if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    var problem = await ReadProblemAsync(response, cancellationToken);
                    EndSession(session, problem.Code ?? "SESSION_EXPIRED");
                    return;
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or JsonException
                || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested)
            {
                // Unreachable service or a timed-out request: retried below while the lease lasts.
            }

            var left = leaseExpires - DateTimeOffset.UtcNow;
            if (left <= TimeSpan.Zero)
            {
                EndSession(session, "SESSION_LEASE_EXPIRED");
                return;
            }
            wait = TimeSpan.FromSeconds(Math.Clamp(left.TotalSeconds, 1, 5));
        }
    }

    private TimeSpan HeartbeatWait(int heartbeatAfterSeconds) =>
        _heartbeatInterval ?? TimeSpan.FromSeconds(Math.Max(1, heartbeatAfterSeconds));

    /// <summary>
    /// Only the current session ends: a heartbeat of a session this service has since replaced
    /// with its own new sign-in raises nothing.
    /// </summary>
    private void EndSession(RalrivoSession session, string code)
    {
        if (ReferenceEquals(Interlocked.CompareExchange(ref _session, null, session), session))
            SessionInvalidated?.Invoke(this, new SessionInvalidatedEventArgs(code));
    }

    private async Task<HttpResponseMessage> SendAsync(string path, string bearer, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_serviceUri, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body is not null)
            request.Content = JsonContent.Create(body, options: Json);
        return await _http.SendAsync(request, cancellationToken);
    }

    private static async Task<EntraSessionExchangeException> ToExceptionAsync(HttpResponseMessage response, CancellationToken cancellationToken) =>
        new(response.StatusCode, await ReadProblemAsync(response, cancellationToken));

    /// <summary>
    /// A body that is not problem-details JSON gives details without a code.
    /// </summary>
    private static async Task<SessionProblemDetails> ReadProblemAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            return await response.Content.ReadFromJsonAsync<SessionProblemDetails>(Json, cancellationToken)
                ?? new SessionProblemDetails(null, null, (int)response.StatusCode);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return new SessionProblemDetails(null, null, (int)response.StatusCode);
        }
    }

    private string LastAccountPath => Path.Combine(_storageDirectory, "last-account");

    private string? ReadLastAccountId()
    {
        var accountId = File.Exists(LastAccountPath) ? File.ReadAllText(LastAccountPath).Trim() : string.Empty;
        return accountId.Length == 0 ? null : accountId;
    }

    /// <summary>
    /// One id per installation, made on first use and kept beside the other sign-in files.
    /// </summary>
    private async Task<string> GetInstallationIdAsync(CancellationToken cancellationToken)
    {
        var path = Path.Combine(_storageDirectory, "installation-id");
        if (File.Exists(path) && Guid.TryParse(await File.ReadAllTextAsync(path, cancellationToken), out var existing))
            return existing.ToString("D");
        var created = Guid.NewGuid().ToString("D");
        await File.WriteAllTextAsync(path, created, cancellationToken);
        return created;
    }

    private static AuthenticatedAccount ToAccount(RalrivoSession session, string accountId, string username, string tenantId, DateTimeOffset expiresOn) =>
        new(accountId, username, tenantId, expiresOn, session.UserId, session.RootFolderId ?? string.Empty, session.SessionId, session.DeviceId);

    /// <summary>
    /// The session JSON of auth/sessions and auth/sessions/refresh; RememberedLoginClient stores
    /// its refresh fields.
    /// </summary>
    private sealed record RalrivoSession(
        Guid UserId,
        string? Username,
        string? TenantId,
        Guid RefreshGrantId,
        string? RefreshToken,
        DateTimeOffset RefreshTokenExpiresAtUtc,
        DateTimeOffset LeaseExpiresAtUtc,
        int HeartbeatAfterSeconds,
        Guid SessionId,
        Guid DeviceId,
        string AccessToken,
        DateTimeOffset AccessTokenExpiresAtUtc,
        string? RootFolderId);

    private sealed record SessionHeartbeat(DateTimeOffset LeaseExpiresAtUtc, int HeartbeatAfterSeconds);
}
