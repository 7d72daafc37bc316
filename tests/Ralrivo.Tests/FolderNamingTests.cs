/*
 * Checks FolderNaming for each preset. Format builds a folder name from the preset, custom text,
 * copy date and shoot date, and UsesCustomText tells which presets take text. ReadShootDate
 * recovers the shoot date from any formatted name. GetError applies the text rules, and Format
 * throws ArgumentException whenever GetError reports a problem.
 */
using Ralrivo.Storage.Models;
using Ralrivo.Storage.Services;

namespace Ralrivo.Tests;

public class FolderNamingTests
{
    [Theory]
    [InlineData(FolderNamingPreset.CopyAndShootDate, false, "2024-05-10 (2024-05-07)")]
    [InlineData(FolderNamingPreset.ShootDate, false, "2024-05-07")]
    [InlineData(FolderNamingPreset.CompactShootDate, false, "20240507")]
    [InlineData(FolderNamingPreset.ShootDateAndName, true, "2024-05-07 Wedding")]
    [InlineData(FolderNamingPreset.NameAndShootDate, true, "Wedding 2024-05-07")]
    [InlineData(FolderNamingPreset.CopyNameAndShootDate, true, "2024-05-10 Wedding (2024-05-07)")]
    public void EachLayoutNamesTheFolderAndReadsItsShootDateBack(FolderNamingPreset preset, bool usesText, string expected)
    {
        // The padded text shows Format trims it; the first date is the copy date and the second
        // the shoot date, the one in parentheses when both appear.
        var name = FolderNaming.Format(preset, " Wedding ", new DateTime(2024, 5, 10), new DateTime(2024, 5, 7));

        Assert.Equal((expected, usesText), (name, FolderNaming.UsesCustomText(preset)));
        // The round trip holds even for presets that put the copy date first, so reading picks the
        // shoot date, not the first date found.
        Assert.Equal(new DateTime(2024, 5, 7), FolderNaming.ReadShootDate(name));
    }

    /// <summary>
    /// Sixty characters pass and sixty-one fail as TextTooLong. Whitespace-only text is
    /// RequiredText for presets that need text, : and / are InvalidText, and text holding a date is
    /// ReservedDateMarker. An out-of-range enum value is InvalidPreset, and empty text is fine for
    /// a preset that takes none.
    /// </summary>
    [Theory]
    [InlineData((FolderNamingPreset)42, "Trip", FolderNamingError.InvalidPreset)]
    [InlineData(FolderNamingPreset.ShootDateAndName, "  ", FolderNamingError.RequiredText)]
    [InlineData(FolderNamingPreset.NameAndShootDate, "Trip: day 1", FolderNamingError.InvalidText)]
    [InlineData(FolderNamingPreset.CopyNameAndShootDate, "a/b", FolderNamingError.InvalidText)]
    [InlineData(FolderNamingPreset.ShootDateAndName, "1234567890123456789012345678901234567890123456789012345678901", FolderNamingError.TextTooLong)]
    [InlineData(FolderNamingPreset.ShootDateAndName, "Trip 2024-01-01", FolderNamingError.ReservedDateMarker)]
    [InlineData(FolderNamingPreset.ShootDateAndName, "123456789012345678901234567890123456789012345678901234567890", FolderNamingError.None)]
    [InlineData(FolderNamingPreset.ShootDate, "", FolderNamingError.None)]
    public void GetErrorAppliesTheTextRules(FolderNamingPreset preset, string text, FolderNamingError expected)
    {
        Assert.Equal(expected, FolderNaming.GetError(preset, text));
        if (expected != FolderNamingError.None)
            Assert.Throws<ArgumentException>(() => FolderNaming.Format(preset, text, DateTime.Today, DateTime.Today));
    }
}
