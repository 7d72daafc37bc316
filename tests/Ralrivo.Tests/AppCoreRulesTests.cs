using Ralrivo.Models;
using Ralrivo.Services;
using Ralrivo.Storage.Integration;
using Ralrivo.Storage.Models;
using Ralrivo.ViewModels;

namespace Ralrivo.Tests;

public sealed class AppCoreRulesTests
{
    [Fact]
    public async Task SettingsFileMissingGivesDefaultsAndSavedSettingsComeBack()
    {
        // A GUID in the folder name keeps repeated or parallel runs apart; the nested Ralrivo
        // folder does not exist yet, so saving has to cope with missing directories for the later
        // load to succeed.
        var folder = Path.Combine(Path.GetTempPath(), "ralrivo-settings-" + Guid.NewGuid().ToString("N"));
        try
        {
            var service = new JsonAppSettingsService(Path.Combine(folder, "Ralrivo", "settings.json"));
            // Comparing against a fresh AppSettings only passes if AppSettings compares by value
            // rather than by reference.
            Assert.Equal(new AppSettings(), await service.LoadAsync());

            var saved = new AppSettings
            {
                PhotoWorkspacePath = "/photos",
                LanguageCode = "zh-CN",
                FolderNamingPreset = FolderNamingPreset.NameAndShootDate,
                FolderCustomText = "Wedding",
                CreateProxy = true,
                ProxyResolution = HootHootProxyResolution.Quarter,
                ProxyStorageLocation = HootHootProxyStorageLocation.DaVinciResolve
            };
            await service.SaveAsync(saved);
            // Loaded at once: the main window takes its saved options before it is shown, so they
            // don't reopen their dialogs.
            var loading = service.LoadAsync();
            Assert.True(loading.IsCompleted);
            Assert.Equal(saved, await loading);
        }
        finally
        {
            // Runs even when an assertion throws, so the temporary tree never outlives the test.
            if (Directory.Exists(folder))
                Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Chinese codes in any case or form, such as ZH or zh-Hans, land on zh-CN; every other code,
    /// including empty and null, falls back to en-US.
    /// </summary>
    [Theory]
    [InlineData("zh-CN", "zh-CN")]
    [InlineData("zh-Hans", "zh-CN")]
    [InlineData("ZH", "zh-CN")]
    [InlineData("en-GB", "en-US")]
    [InlineData("fr-FR", "en-US")]
    [InlineData("", "en-US")]
    [InlineData(null, "en-US")]
    public void LanguageCodesNormalizeToASupportedLanguage(string? code, string expected) =>
        Assert.Equal(expected, LocalizationService.NormalizeLanguageCode(code));

    /// <summary>
    /// Scheme and host match without regard to case, and other query parameters are ignored. The
    /// plan must be present and non-empty, and a value with an escaped space as in a%20b is
    /// refused. Another host, another scheme or a bare command-line switch yields no plan.
    /// </summary>
    [Theory]
    [InlineData("ralrivo://checkout?plan=monthly", "monthly")]
    [InlineData("RALRIVO://Checkout?source=web&plan=yearly-2", "yearly-2")]
    [InlineData("ralrivo://checkout?plan=", null)]
    [InlineData("ralrivo://checkout?plan=a%20b", null)]
    [InlineData("ralrivo://portal?plan=monthly", null)]
    [InlineData("https://checkout?plan=monthly", null)]
    [InlineData("--verbose", null)]
    public void OnlyCheckoutLinksWithAPlainPlanAreQueued(string value, string? expected)
    {
        var found = LightroomCheckoutLink.TryGetPlan(value, out var plan);
        // found must agree with whether a plan was expected; plan is compared only on success,
        // since its value after a refusal is not checked.
        Assert.Equal(expected is not null, found);
        if (found)
            Assert.Equal(expected, plan);
    }
}
