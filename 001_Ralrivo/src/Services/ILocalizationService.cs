/*
 * Resolves and formats text by key for the current language code; SetLanguage switches that code,
 * and LanguageChanged notifies listeners.
 */
namespace Ralrivo.Services;

public interface ILocalizationService
{
    event EventHandler? LanguageChanged;

    string CurrentLanguageCode { get; }
    string Get(string key);
    string Format(string key, params object[] arguments);
    void SetLanguage(string languageCode);
}
