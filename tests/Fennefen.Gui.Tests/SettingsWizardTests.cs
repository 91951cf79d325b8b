/*
 * Drives SettingsWindow and SetupWizardWindow headlessly, with a service controller whose queries
 * report nothing installed and whose changes fail. Settings are checked by loading a new
 * ConfigManager from the temporary APPDATA. The wizard's driver step is checked by putting a
 * script named sc.exe on PATH, since that step follows the script's output rather than the
 * controller's status.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fennefen.Gui.Localization;
using Fennefen.Gui.Services;
using Fennefen.Gui.ViewModels;
using Fennefen.Gui.Views;
using Xunit;

namespace Fennefen.Gui.Tests;

/// <summary>The service controller with nothing behind it: no engine service, no mode applied, no VHCI.
/// The changing operations fail without starting anything.</summary>
internal sealed class FakeServiceController : IServiceController
{
    public Task<string> GetStatusAsync() => Task.FromResult("not_installed");
    public Task<string> GetModeAsync() => Task.FromResult("");
    /// <summary>
    /// Each changing call returns 1, so none of them succeeds.
    /// </summary>
    public Task<int> SetModeAsync(string mode) => Task.FromResult(1);
    public Task<int> StartAsync() => Task.FromResult(1);
    public Task<int> StopAsync() => Task.FromResult(1);
    public Task<int> EnsureVhciNodeAsync() => Task.FromResult(1);
    public bool VhciInterfacePresent() => false;
    public Task<int> InstallDriverAsync() => Task.FromResult(1);
    public Task<int> InstallAllAsync() => Task.FromResult(1);
}

public sealed class SettingsWizardTests : IDisposable
{
    private readonly TempConfigDirs _dirs = new();
    /// <summary>
    /// Captured before any test changes PATH, and restored first in Dispose.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PATH", _path);
        _dirs.Dispose();
    }

    private static T Open<T>(T window) where T : Window
    {
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    [AvaloniaFact]
    public void Settings_theme_combo_saves_the_preference()
    {
        var config = new ConfigManager();
        config.Load();
        var window = Open(new SettingsWindow
        {
            DataContext = new SettingsViewModel(config, new ThemeManager(config), svc: new FakeServiceController()),
        });

        // Setting the index alone saves. Nothing calls Save, yet a freshly loaded manager sees
        // dark at index 2.
        window.FindControl<ComboBox>("ThemeCombo")!.SelectedIndex = 2;

        var reloaded = new ConfigManager();
        reloaded.Load();
        Assert.Equal("dark", reloaded.Model.ThemePreference);
    }

    // SpecialFolder.Windows is "" here, so the wizard's "System32/sc.exe" is found through PATH.
    [AvaloniaTheory]
    [InlineData("RUNNING", true, "Wiz_InstalledActive")]
    [InlineData(null, false, "Wiz_NotInstalled")]
    public void Wizard_driver_step_shows_the_driver_service_state(string? state, bool done, string statusKey)
    {
        string script = Path.Combine(_dirs.Root, "System32", "sc.exe");
        // Without a state, the script fails with 1060, which reads as not installed. With one, it
        // prints a STATE line and exits 0 after its last echo.
        TempConfigDirs.Write(script, "#!/bin/sh\n" + (state is null
            ? "echo '[SC] EnumQueryServicesStatus:OpenService FAILED 1060:'; exit 1060"
            : $"echo 'SERVICE_NAME: usbip2_ude'; echo '        STATE              : 4  {state}'") + "\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", _dirs.Root + Path.PathSeparator + _path);

        var window = Open(new SetupWizardWindow { DataContext = new SetupWizardViewModel(new FakeServiceController()) });

        var texts = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        // The status text is the next visible text after the driver description. The step marker
        // is the text just before the driver title: a check mark when done, and the step number 1
        // otherwise.
        Assert.Equal(L.T(statusKey), texts[texts.IndexOf(L.T("Wizard_DriverDesc")) + 1]);
        Assert.Equal(done ? "✓" : "1", texts[texts.IndexOf(L.T("Wizard_Driver")) - 1]);
        Assert.Equal(done, texts.Contains(L.T("Wizard_Installed")));
    }
}
