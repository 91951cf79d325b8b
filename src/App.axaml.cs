using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Fennefen.Gui.Services;
using Fennefen.Gui.ViewModels;
using Fennefen.Gui.Views;

namespace Fennefen.Gui;

public class App : Application
{
    private static Window? s_mainWindow; // see ShowMainWindowFromTray

    /// <summary>
    /// Set once a real (non-minimise) shutdown is underway, e.g. from the tray "Quit".
    /// </summary>
    public static bool ShutdownRequested { get; private set; }

    public static void RequestShutdown()
    {
        ShutdownRequested = true;
        if (Avalonia.Application.Current?.ApplicationLifetime
            is IClassicDesktopStyleApplicationLifetime dt)
        {
            dt.Shutdown();
        }
    }

    /// <summary>True = closing the window just hides it to the tray (runtime-togglable in Settings).</summary>
    public static bool MinimizeToTrayEnabled { get; set; } = true;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Only these driver statuses count as working.
        static bool IsWorkingStatus(ServiceController.Status status) =>
            status == ServiceController.Status.Running ||
            status == ServiceController.Status.Starting ||
            status == ServiceController.Status.Stopping;

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var startInTray = StartupOptions.StartInTray(desktop.Args);
            LogonAutostart.MigrateLegacy();
            var config = new ConfigManager();
            config.Load();
            Localization.L.ApplyLanguage(config.Model.Language);
            MinimizeToTrayEnabled = config.Model.MinimizeToTray;

            var theme = new ThemeManager(config);
            theme.Apply(); // applied before the first window is shown → no flash

            // The setup wizard doubles as a preflight: missing/broken drivers, a missing
            // config.ini or an outdated installed payload all open the wizard instead
            // of the main window.
            var needsSetup = false;
            var vhciRebootRequired = false;
            string preDetail = "";
            var ude = ServiceController.QueryStatus("usbip2_ude");
            bool cfgPresent = File.Exists(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "fennefen", "config.ini"));
            bool driversMissing = !IsWorkingStatus(ude);
            var vh = new ServiceController().VhciHealthCheck();
            bool vhciOk = vh == VhciHealth.Ok;
            vhciRebootRequired = vh == VhciHealth.RebootRequired;
            bool vhciBroken = !vhciOk && !vhciRebootRequired;

            // Payload update check: the embedded payload differs from the installed files
            // (regular or portable install) → the wizard runs the upgrade.
            bool payloadOutdated = false;
            try
            {
                if (AppInstaller.HasEmbeddedPayload())
                {
                    payloadOutdated =
                        (AppInstaller.PayloadInstalled() && !AppInstaller.PayloadUpToDate()) ||
                        (AppInstaller.PayloadInstalledPortable() && !AppInstaller.PayloadUpToDatePortable());
                }
            }
            catch (Exception pex) { Logger.LogException("payload update check", pex); }

            needsSetup = driversMissing || vhciBroken || !cfgPresent || payloadOutdated;
            preDetail =
                $"ude={ude} vhci={vh} modeApplied={cfgPresent} " +
                $"payloadOutdated={payloadOutdated} → wizard={needsSetup}";
            Logger.Log("App startup: {0}", preDetail);

            // --tray: the main window starts hidden, unless the wizard has to run.
            var hideMain = startInTray && !needsSetup;

            void ShowMainApp()
            {
                var daemon = new DaemonClient(config);
                daemon.StartAsync(); // engine: local child or remote

                var vm = new MainWindowViewModel(config, daemon, theme);
                vm.RebootRequired = vhciRebootRequired; // VHCI needs a reboot → banner
                var main = new MainWindow { DataContext = vm };
                s_mainWindow = main;
                WireTrayIcon(main, config);

                // Hidden start only while minimize-to-tray is on; otherwise the window
                // would have no way to come back.
                if (hideMain && MinimizeToTrayEnabled)
                {
                    Logger.Log("Startup: --tray — main window starts hidden (engine runs; window opens from the tray icon or a second GUI launch)");
                }
                else
                {
                    desktop.MainWindow = main;
                    main.Show();
                }

                desktop.ShutdownRequested += (_, _) =>
                {
                    daemon.Dispose();
                    config.Save();
                };
            }

            if (needsSetup)
            {
                var wizVm = new SetupWizardViewModel();
                var wizWin = new SetupWizardWindow { DataContext = wizVm };
                wizVm.OnFinished = () => ShowMainApp(); // wizard done → main window
                desktop.MainWindow = wizWin;
                wizWin.Show();
            }
            else
            {
                ShowMainApp();
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Tray icon → open window; menu Show/Settings/Quit. The tray icon itself is declared in App.axaml.</summary>
    private void WireTrayIcon(MainWindow main, ConfigManager config)
    {
        var icons = TrayIcon.GetIcons(this);
        if (icons is null || icons.Count == 0)
        {
            // Minimize-to-tray needs a tray icon — without one the window would
            // vanish forever when closed.
            Logger.Log("Tray icons collection empty; minimize-to-tray disabled");
            MinimizeToTrayEnabled = false;
            return;
        }

        var tray = icons[0];
        tray.IsVisible = true;
        tray.Clicked += (_, _) => ShowAndFocus(main);

        if (tray.Menu is not null)
        {
            foreach (var item in tray.Menu.Items)
            {
                if (item is not NativeMenuItem mi) continue;
                switch (mi.Header)
                {
                    case "Show fennefen": mi.Click += (_, _) => ShowAndFocus(main); mi.Header = Localization.L.T("Tray_Show"); break;
                    case "Settings…": mi.Click += (_, _) => { ShowAndFocus(main); (main.DataContext as MainWindowViewModel)?.OpenSettings(); }; mi.Header = Localization.L.T("Tray_Settings"); break;
                    case "Quit": mi.Click += (_, _) => { try { config.Save(); } catch (Exception ex) { Services.Logger.LogException("Tray Quit save", ex); } RequestShutdown(); }; mi.Header = Localization.L.T("Tray_Quit"); break;
                }
            }
        }
    }

    /// <summary>Pop the main window to the foreground (from tray click, second-launch show, or "Show").</summary>
    private static void ShowAndFocus(Window main)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // After a hidden start no MainWindow is set yet → attach it now.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime dt
                && dt.MainWindow is null)
                dt.MainWindow = main;
            if (main.WindowState == WindowState.Minimized)
                main.WindowState = WindowState.Normal;
            if (!main.IsVisible)
                main.Show();
            main.Activate();
            // Briefly toggling Topmost brings the window to the front.
            main.Topmost = true;
            main.Topmost = false;
        });
    }

    /// <summary>External "bring to front" (a second launch's show-ping): same as the tray "Show".</summary>
    public static void ShowMainWindowFromTray()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime dt)
        {
            var main = dt.MainWindow ?? s_mainWindow;
            if (main is not null) ShowAndFocus(main);
        }
    }
}
