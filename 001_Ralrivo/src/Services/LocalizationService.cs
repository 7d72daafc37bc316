using System.Globalization;
using Avalonia;

namespace Ralrivo.Services;

/// <summary>
/// Strings for the supported languages (en-US, zh-CN). Every string is also put into the
/// application's resources under its key, so DynamicResource references follow the language.
/// A key missing from the chosen language falls back to English, and a key missing everywhere
/// shows as the key itself.
/// </summary>
public sealed partial class LocalizationService : ILocalizationService
{
    private const string DefaultLanguageCode = "en-US";

    /// <summary>
    /// The Chinese table (LocalizationService.ZhCn.cs). A property, not a field copy, so it never
    /// reads the table before that file's static initialiser has set it up.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ChineseStrings => ZhCnStrings;

    public event EventHandler? LanguageChanged;

    public string CurrentLanguageCode { get; private set; } = DefaultLanguageCode;

    /// <summary>
    /// Any Chinese code (zh, zh-Hans, zh-CN…) becomes zh-CN; everything else, blank included,
    /// becomes en-US, so the result is always a supported language.
    /// </summary>
    public static string NormalizeLanguageCode(string? languageCode) =>
        languageCode?.Trim().StartsWith("zh", StringComparison.OrdinalIgnoreCase) == true
            ? "zh-CN"
            : DefaultLanguageCode;

    public string Get(string key) =>
        (CurrentLanguageCode == "zh-CN" ? ChineseStrings : EnglishStrings).TryGetValue(key, out var text)
        || EnglishStrings.TryGetValue(key, out text)
            ? text
            : key;

    public string Format(string key, params object[] arguments) =>
        string.Format(CultureInfo.GetCultureInfo(CurrentLanguageCode), Get(key), arguments);

    /// <summary>
    /// The resources are rewritten on every call; LanguageChanged is raised only when the
    /// language actually changes.
    /// </summary>
    public void SetLanguage(string languageCode)
    {
        var normalized = NormalizeLanguageCode(languageCode);
        var changed = normalized != CurrentLanguageCode;
        CurrentLanguageCode = normalized;

        if (Application.Current is { } application)
        {
            foreach (var key in EnglishStrings.Keys)
                application.Resources[key] = Get(key);
        }

        if (changed)
            LanguageChanged?.Invoke(this, EventArgs.Empty);
    }
}
