using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using System.Text;
using System.Text.Json;

namespace Ralrivo.Tests;

/// <summary>
/// Hosts the Ralrivo service stand-in (stubs/RalrivoService) in the test process on a free
/// loopback port, so that a test's own call can make an account paid (the stand-in itself answers
/// every account unpaid). Use it as a class fixture; each test should sign in with its own e-mail.
/// </summary>
public sealed class RalrivoServiceFixture : IAsyncLifetime
{
    private readonly ServiceState _state = new();
    private WebApplication? _app;

    public Uri BaseAddress { get; private set; } = null!;

    public HttpClient Http { get; private set; } = null!;

    /// <summary>
    /// The stub Entra token the stand-in accepts: "stub-entra." + base64url of { email, oid, tid, exp }.
    /// </summary>
    public static string EntraToken(string email, TimeSpan? lifetime = null)
    {
        var oid = new Guid(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant())));
        var exp = DateTimeOffset.UtcNow.Add(lifetime ?? TimeSpan.FromHours(1)).ToUnixTimeSeconds();
        var json = JsonSerializer.SerializeToUtf8Bytes(new { email, oid, tid = "stub-tenant", exp });
        return "stub-entra." + Convert.ToBase64String(json).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Signs in through POST auth/sessions and gives the session JSON (accessToken and the rest).
    /// </summary>
    public async Task<JsonElement> StartSessionAsync(string email, string installationId = "tests")
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "auth/sessions")
        {
            Content = JsonContent.Create(new { installationId, product = "ralrivo", deviceName = "tests" })
        };
        request.Headers.Authorization = new("Bearer", EntraToken(email));
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// The test-only call that makes an account paid.
    /// </summary>
    public Task MarkPaidAsync(string email, string plan = "monthly")
    {
        lock (_state) _state.Plans[ServiceState.UserId(email)] = new Plan(plan, DateTimeOffset.UtcNow.AddDays(30));
        return Task.CompletedTask;
    }

    public async Task InitializeAsync()
    {
        _app = RalrivoServiceApp.Build(["--urls", "http://127.0.0.1:0"], _state);
        await _app.StartAsync();
        BaseAddress = new Uri(_app.Urls.Single().TrimEnd('/') + "/");
        Http = new HttpClient { BaseAddress = BaseAddress, Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task DisposeAsync()
    {
        Http?.Dispose();
        if (_app is not null) await _app.DisposeAsync();
    }
}
