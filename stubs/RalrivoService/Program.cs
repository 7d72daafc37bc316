// Stand-in for the Ralrivo service: the account sessions (exchange of an Entra token, heartbeat,
// sign-out, refresh of a remembered login) and the Lightroom billing it gates (plan status, leave
// to build catalogs, preview permits, checkout and portal links). It accepts the stub Entra tokens
// the app's stand-in token provider issues ("stub-entra." + base64url JSON with the e-mail).
// State lives in memory. Every account is unpaid; nothing the program is started with or asked
// can change that: only a test that hosts the stand-in in its own process marks an account paid,
// by setting its plan in the ServiceState it handed in.
// Start: dotnet run --project stubs/RalrivoService -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static Replies;

RalrivoServiceApp.Build(args, new ServiceState()).Run();

internal static class RalrivoServiceApp
{
    public static WebApplication Build(string[] args, ServiceState state)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();

        app.MapPost("/auth/sessions", (HttpRequest request, SessionRequest? body) =>
        {
            var identity = StubEntraToken.Read(Bearer(request));
            if (identity is null)
                return Problem(401, "ENTRA_REAUTHENTICATION_REQUIRED", "The Entra access token is missing, malformed or expired.");
            if (string.IsNullOrWhiteSpace(body?.InstallationId) || string.IsNullOrWhiteSpace(body.Product))
                return Problem(400, "INVALID_REQUEST", "installationId and product are required.");
            lock (state)
            {
                var grant = new Grant(Guid.NewGuid(), ServiceState.UserId(identity.Email), identity.Email, identity.TenantId,
                    body.InstallationId, body.Product, body.DeviceName ?? string.Empty, DateTimeOffset.UtcNow.AddDays(30))
                { Token = ServiceState.NewSecret() };
                state.Grants[grant.Id] = grant;
                return Results.Ok(state.StartSession(grant));
            }
        });

        app.MapPost("/auth/sessions/heartbeat", (HttpRequest request) =>
        {
            lock (state)
            {
                var (session, refusal) = state.LiveSession(request);
                if (session is null) return refusal!;
                session.LeaseExpiresAtUtc = DateTimeOffset.UtcNow + ServiceState.Lease;
                return Results.Ok(new { leaseExpiresAtUtc = session.LeaseExpiresAtUtc, heartbeatAfterSeconds = ServiceState.HeartbeatAfterSeconds });
            }
        });

        app.MapPost("/auth/sessions/sign-out", (HttpRequest request) =>
        {
            lock (state)
            {
                // Signing out is allowed for any session this service issued, even one already replaced
                // or expired; it also ends the remembered login the session came from.
                if (!state.Sessions.TryGetValue(Bearer(request) ?? string.Empty, out var session))
                    return Problem(401, "SESSION_EXPIRED", "The session is unknown or has ended.");
                session.Status = SessionStatus.Ended;
                state.Grants.Remove(session.GrantId);
                if (state.ActiveSessions.TryGetValue(session.UserId, out var active) && active == session.SessionId)
                    state.ActiveSessions.Remove(session.UserId);
                return Results.NoContent();
            }
        });

        app.MapPost("/auth/sessions/refresh", (RefreshRequest? body) =>
        {
            lock (state)
            {
                if (body is null || string.IsNullOrWhiteSpace(body.PendingRefreshToken) || !state.Grants.TryGetValue(body.RefreshGrantId, out var grant)
                    || grant.ExpiresAtUtc <= DateTimeOffset.UtcNow || grant.InstallationId != body.InstallationId || grant.Product != body.Product)
                    return Problem(401, "REFRESH_TOKEN_INVALID", "The remembered login is no longer valid.");
                // A retry after a lost answer sends the old token with the same pending one, which is
                // already the current token; it is answered like the first attempt.
                var retried = body.RefreshToken == grant.PreviousToken && body.PendingRefreshToken == grant.Token;
                if (body.RefreshToken != grant.Token && !retried)
                    return Problem(401, "REFRESH_TOKEN_INVALID", "The remembered login is no longer valid.");
                if (!retried)
                {
                    grant.PreviousToken = grant.Token;
                    grant.Token = body.PendingRefreshToken;
                }

                return Results.Ok(state.StartSession(grant));
            }
        });

        app.MapGet("/lightroom/access", (HttpRequest request) =>
        {
            lock (state)
            {
                var (session, refusal) = state.LiveSession(request);
                if (session is null) return refusal!;
                return state.Plans.TryGetValue(session.UserId, out var plan)
                    ? Results.Ok(new { isActive = true, plan = plan.Name, status = "active", currentPeriodEndUtc = (DateTimeOffset?)plan.CurrentPeriodEndUtc })
                    : Results.Ok(new { isActive = false, plan = "", status = "none", currentPeriodEndUtc = (DateTimeOffset?)null });
            }
        });

        app.MapPost("/lightroom/catalogs/leave", (HttpRequest request, LeaveRequest? body) =>
        {
            lock (state)
            {
                var (session, refusal) = state.LiveSession(request);
                if (session is null) return refusal!;
                if (body is null || body.Operation is not ("create" or "update") || string.IsNullOrWhiteSpace(body.Folder) || body.PhotoCount is < 1 or > 100000)
                    return Problem(400, "INVALID_REQUEST", "operation (create or update), folder and a photoCount of 1 to 100,000 are required.");
                if (!state.Plans.ContainsKey(session.UserId))
                    return PlanRequired();
                var leaveId = Guid.NewGuid();
                state.Leaves[leaveId] = new Leave(session.UserId, body.Operation, body.Folder, body.PhotoCount, DateTimeOffset.UtcNow);
                return Results.Ok(new { leaveId });
            }
        });

        app.MapPost("/lightroom/previews/permit", (HttpRequest request, PermitRequest? body) =>
        {
            lock (state)
            {
                var (session, refusal) = state.LiveSession(request);
                if (session is null) return refusal!;
                if (string.IsNullOrWhiteSpace(body?.CatalogPath))
                    return Problem(400, "INVALID_REQUEST", "catalogPath is required.");
                if (!state.Plans.ContainsKey(session.UserId))
                    return PlanRequired();
                var permitId = Guid.NewGuid();
                var expiresAtUtc = DateTimeOffset.UtcNow.AddHours(1);
                state.Permits[permitId] = new Permit(session.UserId, body.CatalogPath, expiresAtUtc);
                return Results.Ok(new { permitId, expiresAtUtc });
            }
        });

        app.MapPost("/billing/checkout", (HttpRequest request, CheckoutRequest? body) =>
        {
            lock (state)
            {
                var (session, refusal) = state.LiveSession(request);
                if (session is null) return refusal!;
                if (string.IsNullOrWhiteSpace(body?.Plan))
                    return Problem(400, "INVALID_REQUEST", "plan is required.");
                var id = ServiceState.NewSecret();
                state.Links[id] = new BillingLink("checkout", session.UserId, session.Email, body.Plan);
                return Results.Ok(new { url = $"{request.Scheme}://{request.Host}{request.PathBase}/billing/checkout/{id}" });
            }
        });

        app.MapPost("/billing/portal", (HttpRequest request) =>
        {
            lock (state)
            {
                var (session, refusal) = state.LiveSession(request);
                if (session is null) return refusal!;
                var id = ServiceState.NewSecret();
                state.Links[id] = new BillingLink("portal", session.UserId, session.Email, string.Empty);
                return Results.Ok(new { url = $"{request.Scheme}://{request.Host}{request.PathBase}/billing/portal/{id}" });
            }
        });

        // The pages behind the links: they show what was asked for and take no payment.
        app.MapGet("/billing/{kind}/{id}", (string kind, string id) =>
        {
            lock (state)
            {
                if (!state.Links.TryGetValue(id, out var link) || link.Kind != kind)
                    return Results.NotFound();
                var plan = state.Plans.TryGetValue(link.UserId, out var current) ? $"plan \"{current.Name}\", active until {current.CurrentPeriodEndUtc:u}" : "no Lightroom plan";
                var text = link.Kind == "checkout"
                    ? $"Checkout for the Lightroom plan \"{link.Plan}\" for {link.Email} (now: {plan}). This stand-in of the Ralrivo service takes no payment."
                    : $"Billing portal for {link.Email}: {plan}. This stand-in of the Ralrivo service takes no payment.";
                return Results.Content($"<!DOCTYPE html><html><head><title>Ralrivo billing</title></head><body><p>{System.Net.WebUtility.HtmlEncode(text)}</p></body></html>", "text/html");
            }
        });
        return app;
    }
}

internal static class Replies
{
    public static string? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : null;
    }

    /// <summary>
    /// Refusals are problem-details JSON: { code, title, status }.
    /// </summary>
    public static IResult Problem(int status, string code, string title)
        => Results.Json(new { code, title, status }, statusCode: status, contentType: "application/problem+json");

    public static IResult PlanRequired()
        => Problem(402, "LIGHTROOM_PLAN_REQUIRED", "A Ralrivo Lightroom plan is required.");
}

internal sealed record SessionRequest(string? InstallationId, string? Product, string? DeviceName);

internal sealed record RefreshRequest(Guid RefreshGrantId, string? RefreshToken, string? PendingRefreshToken, string? InstallationId, string? Product);

internal sealed record LeaveRequest(string? Operation, string? Folder, int PhotoCount);

internal sealed record PermitRequest(string? CatalogPath);

internal sealed record CheckoutRequest(string? Plan);

internal sealed record Plan(string Name, DateTimeOffset CurrentPeriodEndUtc);

internal sealed record Leave(Guid UserId, string Operation, string Folder, int PhotoCount, DateTimeOffset GrantedAtUtc);

internal sealed record Permit(Guid UserId, string CatalogPath, DateTimeOffset ExpiresAtUtc);

internal sealed record BillingLink(string Kind, Guid UserId, string Email, string Plan);

/// <summary>
/// One sign-in on one installation: the remembered login a refresh token stands for.
/// </summary>
internal sealed record Grant(Guid Id, Guid UserId, string Email, string TenantId, string InstallationId, string Product, string DeviceName, DateTimeOffset ExpiresAtUtc)
{
    public required string Token { get; set; }

    public string? PreviousToken { get; set; }
}

internal enum SessionStatus { Active, Replaced, Ended }

internal sealed class Session
{
    public required Guid SessionId { get; init; }
    public required Guid UserId { get; init; }
    public required string Email { get; init; }
    public required Guid GrantId { get; init; }
    public required DateTimeOffset LeaseExpiresAtUtc { get; set; }
    public SessionStatus Status { get; set; }
}

/// <summary>
/// The e-mail and tenant of a stub Entra token: "stub-entra." + base64url of UTF-8 JSON
/// { email, oid, tid, exp }. A token without an e-mail or past its exp (unix seconds) is refused.
/// </summary>
internal sealed record StubEntraToken(string Email, string TenantId)
{
    public static StubEntraToken? Read(string? token)
    {
        const string prefix = "stub-entra.";
        if (token is null || !token.StartsWith(prefix, StringComparison.Ordinal)) return null;
        try
        {
            var payload = token[prefix.Length..].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var json = JsonDocument.Parse(Convert.FromBase64String(payload));
            var root = json.RootElement;
            var email = root.GetProperty("email").GetString();
            var expires = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64());
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@') || expires <= DateTimeOffset.UtcNow) return null;
            return new StubEntraToken(email.Trim(), root.TryGetProperty("tid", out var tid) ? tid.GetString() ?? string.Empty : string.Empty);
        }
        catch (Exception exception) when (exception is FormatException or JsonException or KeyNotFoundException or InvalidOperationException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}

/// <summary>
/// Everything the stand-in knows; callers hold its lock. Sessions are found by their access token;
/// a user has at most one active session, and a new one marks the previous one replaced.
/// </summary>
internal sealed class ServiceState
{
    public static readonly TimeSpan Lease = TimeSpan.FromMinutes(5);
    public const int HeartbeatAfterSeconds = 60;

    public Dictionary<string, Session> Sessions { get; } = new(StringComparer.Ordinal);
    public Dictionary<Guid, Guid> ActiveSessions { get; } = new();
    public Dictionary<Guid, Grant> Grants { get; } = new();
    public Dictionary<Guid, Plan> Plans { get; } = new();
    public Dictionary<Guid, Leave> Leaves { get; } = new();
    public Dictionary<Guid, Permit> Permits { get; } = new();
    public Dictionary<string, BillingLink> Links { get; } = new(StringComparer.Ordinal);

    /// <summary>
    /// The same e-mail, in any case, is the same user: the GUID is the MD5 of the lower-cased
    /// address.
    /// </summary>
    public static Guid UserId(string email) => new(MD5.HashData(Encoding.UTF8.GetBytes(email.Trim().ToLowerInvariant())));

    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    public object StartSession(Grant grant)
    {
        if (ActiveSessions.TryGetValue(grant.UserId, out var previous))
            foreach (var old in Sessions.Values.Where(s => s.SessionId == previous && s.Status == SessionStatus.Active))
                old.Status = SessionStatus.Replaced;
        var accessToken = NewSecret();
        var session = new Session { SessionId = Guid.NewGuid(), UserId = grant.UserId, Email = grant.Email, GrantId = grant.Id, LeaseExpiresAtUtc = DateTimeOffset.UtcNow + Lease };
        Sessions[accessToken] = session;
        ActiveSessions[grant.UserId] = session.SessionId;
        // The device is the user's installation, so it stays the same across sign-ins there.
        var deviceId = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(grant.UserId.ToString("N") + "/" + grant.InstallationId)));
        return new
        {
            userId = grant.UserId,
            username = grant.Email,
            tenantId = grant.TenantId,
            refreshGrantId = grant.Id,
            refreshToken = grant.Token,
            refreshTokenExpiresAtUtc = grant.ExpiresAtUtc,
            leaseExpiresAtUtc = session.LeaseExpiresAtUtc,
            heartbeatAfterSeconds = HeartbeatAfterSeconds,
            sessionId = session.SessionId,
            deviceId,
            accessToken,
            // The access token lives as long as its session; the session ends with its lease, a
            // sign-out or a newer session, so the remembered login's expiry is its latest end.
            accessTokenExpiresAtUtc = grant.ExpiresAtUtc,
            rootFolderId = "root-" + grant.UserId.ToString("N")
        };
    }

    /// <summary>
    /// The caller's session when it is active and within its lease; otherwise the 401 to answer:
    /// SESSION_REPLACED for a session a newer sign-in replaced, SESSION_EXPIRED for the rest.
    /// </summary>
    public (Session? Session, IResult? Refusal) LiveSession(HttpRequest request)
    {
        if (Sessions.TryGetValue(Replies.Bearer(request) ?? string.Empty, out var session) && session.Status == SessionStatus.Replaced)
            return (null, Replies.Problem(401, "SESSION_REPLACED", "The account signed in elsewhere."));
        if (session is null || session.Status == SessionStatus.Ended || session.LeaseExpiresAtUtc <= DateTimeOffset.UtcNow)
            return (null, Replies.Problem(401, "SESSION_EXPIRED", "The session is unknown or has ended."));
        return (session, null);
    }
}
