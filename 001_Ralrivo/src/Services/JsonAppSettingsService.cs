using System.Text.Json;
using System.Text.Json.Serialization;
using Ralrivo.Models;

namespace Ralrivo.Services;

/// <summary>
/// Keeps the settings as one JSON file in the user's application data folder (Ralrivo subfolder).
/// No file means the defaults of AppSettings; enums are written by name so the file stays readable.
/// </summary>
public sealed class JsonAppSettingsService : IAppSettingsService
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _settingsPath;

    public JsonAppSettingsService()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "Ralrivo",
            "settings.json"))
    {
    }

    public JsonAppSettingsService(string settingsPath)
    {
        _settingsPath = settingsPath;
    }

    /// <summary>
    /// Reads at once: the main window's view model loads its settings before the window is shown,
    /// and the window tells the first binding of saved values from the user's changes by that.
    /// </summary>
    public Task<AppSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(File.Exists(_settingsPath)
            ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllBytes(_settingsPath), SerializerOptions) ?? new AppSettings()
            : new AppSettings());
    }

    /// <summary>
    /// The file is written beside the old one and then moved over it, so a failed write never
    /// leaves half a settings file behind.
    /// </summary>
    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        var temporaryPath = _settingsPath + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, settings, SerializerOptions, cancellationToken);
        }

        File.Move(temporaryPath, _settingsPath, overwrite: true);
    }
}
