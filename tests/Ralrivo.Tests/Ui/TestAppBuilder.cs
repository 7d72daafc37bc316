using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Ralrivo.Tests.Ui.TestAppBuilder))]

namespace Ralrivo.Tests.Ui;

/// <summary>
/// The one headless application for every [AvaloniaFact] in this assembly: the program's own App
/// (its styles and resources), without a desktop lifetime, so no window opens by itself.
/// </summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
