using System.Reflection;
using System.Text.RegularExpressions;
using Ralrivo.Services;

namespace Ralrivo.Tests;

public sealed class LocalizationTests
{
    [Fact]
    public void EveryEnglishKeyIsInChineseWithTheSamePlaceholders()
    {
        static IReadOnlyDictionary<string, string> Table(string name) =>
            (IReadOnlyDictionary<string, string>)(typeof(LocalizationService)
                .GetMember(name, BindingFlags.NonPublic | BindingFlags.Static).Single() switch
            {
                FieldInfo field => field.GetValue(null),
                PropertyInfo property => property.GetValue(null),
                _ => null
            })!;
        static string Placeholders(string text) =>
            string.Join(" ", Regex.Matches(text, @"\{\d+[^}]*\}").Select(match => match.Value).Distinct().Order());

        var english = Table("EnglishStrings");
        var chinese = Table("ChineseStrings");

        Assert.NotEmpty(english);
        Assert.All(english, pair =>
        {
            Assert.True(chinese.TryGetValue(pair.Key, out var text), $"zh-CN lacks {pair.Key}");
            Assert.Equal(Placeholders(pair.Value), Placeholders(text!));
        });
    }
}
