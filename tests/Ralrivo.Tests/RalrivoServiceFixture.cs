using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace Ralrivo.Tests;

/// <summary>
/// Runs the Ralrivo service stand-in (stubs/RalrivoService, built with the tests) as its own
/// process on a free loopback port, with a test control key of its own so that tests can mark an
/// account paid. Use it as a class fixture; each test should sign in with its own e-mail.
/// </summary>
public sealed class RalrivoServiceFixture : IAsyncLifetime
{
    private readonly StringBuilder _output = new();
    private readonly string _testControlKey = Guid.NewGuid().ToString("N");
    private Process? _process;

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
    public async Task MarkPaidAsync(string email, string plan = "monthly")
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "test/accounts/paid") { Content = JsonContent.Create(new { email, plan }) };
        request.Headers.Add("X-Test-Control-Key", _testControlKey);
        using var response = await Http.SendAsync(request);
        response.EnsureSuccessStatusCode();
    }

    public async Task InitializeAsync()
    {
        var dll = typeof(RalrivoServiceFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "RalrivoServiceDll").Value!;
        if (!File.Exists(dll)) throw new FileNotFoundException("The Ralrivo service stand-in was not built.", dll);
        int port;
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        BaseAddress = new Uri($"http://127.0.0.1:{port}/");
        Http = new HttpClient { BaseAddress = BaseAddress, Timeout = TimeSpan.FromSeconds(10) };
        // dotnet test names the host it runs with; elsewhere "dotnet" is looked up on the PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in new[] { dll, "--urls", BaseAddress.AbsoluteUri.TrimEnd('/'), "--test-control-key", _testControlKey })
            start.ArgumentList.Add(argument);
        _process = Process.Start(start) ?? throw new InvalidOperationException("The Ralrivo service stand-in did not start.");
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // Ready once it answers anything; an unauthenticated access request gets 401.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try
            {
                using var response = await Http.GetAsync("lightroom/access");
                return;
            }
            catch (HttpRequestException) when (DateTime.UtcNow < deadline && !_process.HasExited)
            {
                await Task.Delay(200);
            }
            catch (HttpRequestException exception)
            {
                lock (_output) throw new InvalidOperationException("The Ralrivo service stand-in did not come up:\n" + _output, exception);
            }
        }
    }

    public async Task DisposeAsync()
    {
        Http?.Dispose();
        if (_process is null) return;
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
    }
}
