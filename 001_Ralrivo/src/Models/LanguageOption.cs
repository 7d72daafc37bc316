namespace Ralrivo.Models;

/// <summary>
/// A language the program offers; the display name is written in that language itself.
/// </summary>
public sealed record LanguageOption(string Code, string DisplayName);
