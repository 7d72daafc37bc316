using System.Globalization;
using System.Text.RegularExpressions;
using Ralrivo.Storage.Models;

namespace Ralrivo.Storage.Services;

/// <summary>
/// Names the dated import folders. With copy date 2024-05-10, shoot date 2024-05-07 and the text
/// "Wedding" the six layouts are:
/// CopyAndShootDate "2024-05-10 (2024-05-07)", ShootDate "2024-05-07", CompactShootDate "20240507",
/// ShootDateAndName "2024-05-07 Wedding", NameAndShootDate "Wedding 2024-05-07" and
/// CopyNameAndShootDate "2024-05-10 Wedding (2024-05-07)".
/// </summary>
public static partial class FolderNaming
{
    /// <summary>
    /// The most characters the custom text may hold, the same limit as the settings text box.
    /// </summary>
    public const int MaxTextLength = 60;

    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Characters that no folder name may hold on Windows, macOS or Linux; a fixed set, so a name
    /// accepted here also works when the workspace later moves to another system.
    /// </summary>
    private static readonly char[] InvalidTextCharacters =
        ['<', '>', ':', '"', '/', '\\', '|', '?', '*', .. Enumerable.Range(0, 32).Select(code => (char)code)];

    public static bool UsesCustomText(FolderNamingPreset preset)
        => preset is FolderNamingPreset.ShootDateAndName or FolderNamingPreset.NameAndShootDate or FolderNamingPreset.CopyNameAndShootDate;

    /// <summary>
    /// The text is judged trimmed, as it is saved; presets without text ignore it. A date written
    /// like the layouts write it (yyyy-MM-dd) is refused, because ReadShootDate would then find two
    /// dates in the folder name.
    /// </summary>
    public static FolderNamingError GetError(FolderNamingPreset preset, string? text)
    {
        if (!Enum.IsDefined(preset)) return FolderNamingError.InvalidPreset;
        if (!UsesCustomText(preset)) return FolderNamingError.None;

        var trimmed = text?.Trim() ?? string.Empty;
        if (trimmed.Length == 0) return FolderNamingError.RequiredText;
        if (trimmed.IndexOfAny(InvalidTextCharacters) >= 0) return FolderNamingError.InvalidText;
        if (trimmed.Length > MaxTextLength) return FolderNamingError.TextTooLong;
        if (DateMarkerRegex().IsMatch(trimmed)) return FolderNamingError.ReservedDateMarker;
        return FolderNamingError.None;
    }

    public static string Format(FolderNamingPreset preset, string? text, DateTime copyDate, DateTime shootDate)
    {
        var error = GetError(preset, text);
        if (error != FolderNamingError.None)
            throw new ArgumentException($"The folder naming settings are not valid ({error}).", nameof(text));

        var copy = copyDate.ToString(DateFormat, CultureInfo.InvariantCulture);
        var shoot = shootDate.ToString(DateFormat, CultureInfo.InvariantCulture);
        var name = text?.Trim();
        return preset switch
        {
            FolderNamingPreset.CopyAndShootDate => $"{copy} ({shoot})",
            FolderNamingPreset.ShootDate => shoot,
            FolderNamingPreset.CompactShootDate => shootDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            FolderNamingPreset.ShootDateAndName => $"{shoot} {name}",
            FolderNamingPreset.NameAndShootDate => $"{name} {shoot}",
            _ => $"{copy} {name} ({shoot})"
        };
    }

    /// <summary>
    /// Reads the shoot date back from a folder name made by any of the layouts, whatever preset
    /// and text are set now, so an import reuses the folder an earlier import made for that date.
    /// A layout whose text part holds a date does not count, so "2024-05-10 (2024-05-07)" reads as
    /// shot on 2024-05-07, not as ShootDateAndName with the text "(2024-05-07)".
    /// </summary>
    internal static DateTime? ReadShootDate(string folderName)
    {
        foreach (var layout in LayoutRegexes)
        {
            var match = layout.Match(folderName);
            if (!match.Success) continue;
            if (match.Groups["text"] is { Success: true } textGroup && DateMarkerRegex().IsMatch(textGroup.Value)) continue;

            var shoot = match.Groups["shoot"].Value;
            var format = shoot.Length == 8 ? "yyyyMMdd" : DateFormat;
            if (DateTime.TryParseExact(shoot, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return date;
        }

        return null;
    }

    private static readonly Regex[] LayoutRegexes =
    [
        new(@"^\d{4}-\d{2}-\d{2} \((?<shoot>\d{4}-\d{2}-\d{2})\)$", RegexOptions.CultureInvariant),
        new(@"^(?<shoot>\d{4}-\d{2}-\d{2})$", RegexOptions.CultureInvariant),
        new(@"^(?<shoot>\d{8})$", RegexOptions.CultureInvariant),
        new(@"^\d{4}-\d{2}-\d{2} (?<text>.+) \((?<shoot>\d{4}-\d{2}-\d{2})\)$", RegexOptions.CultureInvariant),
        new(@"^(?<shoot>\d{4}-\d{2}-\d{2}) (?<text>.+)$", RegexOptions.CultureInvariant),
        new(@"^(?<text>.+) (?<shoot>\d{4}-\d{2}-\d{2})$", RegexOptions.CultureInvariant)
    ];

    [GeneratedRegex(@"\d{4}-\d{2}-\d{2}", RegexOptions.CultureInvariant)]
    private static partial Regex DateMarkerRegex();
}
