using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Fennefen.Gui.Tests.TestAppBuilder))]
// Several tests point process-wide environment variables (APPDATA, PATH, ...) at temp folders.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Fennefen.Gui.Tests;

/// <summary>The program's own App (its styles and resources) on the headless platform.</summary>
public static class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
