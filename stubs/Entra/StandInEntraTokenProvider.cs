// Stand-in for the Entra External ID sign-in (MSAL / the Windows broker), which cannot be reached
// on this machine. It asks for the account's e-mail in a small window and issues a token that the
// Ralrivo service stand-in accepts: "stub-entra." + base64url of the UTF-8 JSON
// { email, oid (a GUID derived from the e-mail), tid: "stub-tenant", exp (unix seconds) }.
// Like MSAL's token cache, it remembers the accounts it signed in across starts, in a small file
// in the sign-in folder it is handed (made by the authentication service); sign-out removes the file.
// Compiled into the program only with the MSBuild property RalrivoStandIns=true.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Ralrivo.Storage.Authentication;

namespace Ralrivo.Authentication;

internal sealed class StandInEntraTokenProvider : IEntraTokenProvider
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromHours(1);

    /// <summary>
    /// Stands in for MSAL's token cache: the e-mail of each signed-in account, by account id.
    /// </summary>
    private readonly string _cachePath;

    public StandInEntraTokenProvider(string storageDirectory) =>
        _cachePath = Path.Combine(storageDirectory, "stand-in-accounts.json");

    public Task<EntraAccessToken?> GetSilentAsync(string accountId, CancellationToken cancellationToken) =>
        Task.FromResult(ReadAccounts().TryGetValue(accountId, out var email) ? Issue(email) : null);

    /// <summary>
    /// Null when the user cancels the e-mail window (or the caller's token closes it).
    /// </summary>
    public async Task<EntraAccessToken?> GetInteractiveAsync(EntraAuthenticationIntent intent, CancellationToken cancellationToken)
    {
        var email = await Dispatcher.UIThread.InvokeAsync(() => AskForEmailAsync(intent, cancellationToken));
        if (email is null)
            return null;
        var token = Issue(email);
        var accounts = ReadAccounts();
        accounts[token.AccountId] = email;
        await File.WriteAllTextAsync(_cachePath, JsonSerializer.Serialize(accounts), cancellationToken);
        return token;
    }

    public Task ClearAsync(CancellationToken cancellationToken)
    {
        File.Delete(_cachePath);
        return Task.CompletedTask;
    }

    private Dictionary<string, string> ReadAccounts() =>
        File.Exists(_cachePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_cachePath)) ?? []
            : [];

    /// <summary>
    /// The same e-mail (ignoring case) always gives the same account id.
    /// </summary>
    internal static EntraAccessToken Issue(string email)
    {
        var normalized = email.Trim();
        var oid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(normalized.ToLowerInvariant()))).ToString("D");
        var expires = DateTimeOffset.UtcNow.Add(Lifetime);
        var json = JsonSerializer.SerializeToUtf8Bytes(new { email = normalized, oid, tid = "stub-tenant", exp = expires.ToUnixTimeSeconds() });
        var payload = Convert.ToBase64String(json).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return new EntraAccessToken("stub-entra." + payload, expires, oid, normalized, "stub-tenant");
    }

    private static async Task<string?> AskForEmailAsync(EntraAuthenticationIntent intent, CancellationToken cancellationToken)
    {
        var emailBox = new TextBox { Name = "StandInEmail", Watermark = "name@example.com", MinWidth = 300 };
        var okButton = new Button { Name = "StandInOk", Content = intent == EntraAuthenticationIntent.SignUp ? "Sign up" : "Sign in", IsDefault = true, IsEnabled = false };
        var cancelButton = new Button { Name = "StandInCancel", Content = "Cancel", IsCancel = true };
        var window = new Window
        {
            Title = "Entra sign-in (stand-in)",
            Width = 380,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = "Account e-mail" },
                    emailBox,
                    new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right, Children = { cancelButton, okButton } },
                },
            },
        };
        string? result = null;
        emailBox.TextChanged += (_, _) => okButton.IsEnabled = LooksLikeEmail(emailBox.Text);
        okButton.Click += (_, _) =>
        {
            result = emailBox.Text!.Trim();
            window.Close();
        };
        cancelButton.Click += (_, _) => window.Close();
        using var registration = cancellationToken.Register(() => Dispatcher.UIThread.Post(window.Close));

        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        var owner = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
        if (owner is { IsVisible: true })
            _ = window.ShowDialog(owner);
        else
            window.Show();
        await closed.Task;
        return result;
    }

    private static bool LooksLikeEmail(string? text)
    {
        var value = text?.Trim() ?? string.Empty;
        var at = value.IndexOf('@');
        return at > 0 && at < value.Length - 1 && !value.Contains(' ');
    }
}
