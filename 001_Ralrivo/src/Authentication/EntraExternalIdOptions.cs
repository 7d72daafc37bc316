namespace Ralrivo.Authentication;

/// <summary>
/// Where sign-in happens (the Entra External ID authority, client id and scopes) and where the
/// Ralrivo service answers. No host is named in code: each comes from the environment.
/// </summary>
public sealed record EntraExternalIdOptions(
    string? Authority,
    string? ClientId,
    IReadOnlyList<string> Scopes,
    Uri ServiceUri)
{
    /// <summary>
    /// Product name sent with every session request.
    /// </summary>
    public const string Product = "ralrivo-desktop";

    /// <summary>
    /// Folder holding the installation id, the last signed-in account and the token caches.
    /// </summary>
    public string StorageDirectory { get; init; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "RalriVo", "Authentication");

    /// <summary>
    /// RALRIVO_SERVICE_URL is required. RALRIVO_ENTRA_AUTHORITY and RALRIVO_ENTRA_CLIENT_ID are
    /// only needed by the MSAL sign-in; RALRIVO_ENTRA_SCOPES is a space-separated list.
    /// </summary>
    public static EntraExternalIdOptions FromEnvironment()
    {
        var service = Environment.GetEnvironmentVariable("RALRIVO_SERVICE_URL");
        if (string.IsNullOrWhiteSpace(service) || !Uri.TryCreate(service.Trim(), UriKind.Absolute, out var serviceUri))
            throw new InvalidOperationException("RALRIVO_SERVICE_URL must name the Ralrivo service (an absolute URL).");

        return new EntraExternalIdOptions(
            NullIfBlank(Environment.GetEnvironmentVariable("RALRIVO_ENTRA_AUTHORITY")),
            NullIfBlank(Environment.GetEnvironmentVariable("RALRIVO_ENTRA_CLIENT_ID")),
            (Environment.GetEnvironmentVariable("RALRIVO_ENTRA_SCOPES") ?? string.Empty)
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
            serviceUri);
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
