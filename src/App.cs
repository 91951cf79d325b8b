/*
 * Decides at startup whether the user must go through a setup wizard or can go straight to the
 * main window, then builds that window, its DaemonClient and the tray icon.
 * OnFrameworkInitializationCompleted loads the config, applies language and theme, then checks the
 * "usbip2_ude" service, the vhci health, the driver-switch marker, config.ini and the embedded
 * payload, and folds them into needsWizard. On the wizard path the main window and DaemonClient
 * are created only from the wizard's OnFinished callback, after driver health is checked again.
 * Static state (s_mainWindow, ShutdownRequested, MinimizeToTrayEnabled) lets tray handlers and the
 * singleton pipe listener in Program reach the window and the exit policy.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Fennefen.Gui.Localization;
using Fennefen.Gui.Services;
using Fennefen.Gui.ViewModels;
using Fennefen.Gui.Views;

namespace Fennefen.Gui;

public class App : Application
{
    // Cached reference to the main window, set when it is created. Lets
    // ShowMainWindowFromTray reach the window while it is hidden and not yet
    // the lifetime's MainWindow. Null while only the setup wizard exists.
    private static Window? s_mainWindow;

    // Set by the GUI's Up▾ menu Shutdown / tray Quit. Takes precedence over
    // MinimizeToTrayEnabled in the X-close handler so the menu shutdown option
    // actually exits the engine even when minimize-to-tray is on.
    public static bool ShutdownRequested { get; private set; }

    /// <summary>Initiates a clean application exit (X close when minimize-to-tray
    /// is off, the GUI's Up▾ menu Shutdown option, or the tray Quit menu item).
    /// Sets <see cref="ShutdownRequested"/> so the ShutdownRequested handler
    /// disposes the DaemonClient.</summary>
    public static void RequestShutdown()
    {
        // The flag is set before Shutdown so that any close handler the shutdown triggers already
        // sees it and exits instead of hiding the window.
        ShutdownRequested = true;
        // Under any other lifetime only the flag is set and nothing exits.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
            d.Shutdown(0);
    }

    // Minimize-to-tray policy: when true, X close becomes hide. Sourced from
    // Config.MinimizeToTray at OnFrameworkInitializationCompleted.
    public static bool MinimizeToTrayEnabled { get; set; } = true;

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // Stopping counts as working too, so only other statuses (for example stopped or not
        // installed) make udeDown true and force the wizard.
        static bool IsWorkingStatus(ServiceController.Status status) =>
            status == ServiceController.Status.Running
            || status == ServiceController.Status.Starting
            || status == ServiceController.Status.Stopping;

        // Under a non-desktop lifetime no window is created and only the base call runs.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // --tray is our own explicit "we were re-launched by an installer
            // into the background" signal. Treat `--tray` as hide-on-startup
            // unless a setup wizard is also pending (then we must show it).
            var trayFlag = StartupOptions.StartInTray(desktop.Args);

            // Upgrade: an in-place install rewrote the "Autostart" Run value
            // with the new install dir. Re-host it under the per-user Run key
            // the GUI owns.
            LogonAutostart.MigrateLegacy();

            // Load + apply the saved language before any window is
            // constructed, so the main window and Settings dialog open in the
            // saved language instead of the host default.
            var earlyConfig = new ConfigManager();
            // This one ConfigManager is later handed to ThemeManager, DaemonClient and the main
            // view model, so they all read and save the same model.
            earlyConfig.Load();
            L.ApplyLanguage(earlyConfig.Model.Language);

            // The XAML theme is replaced in code below via ThemeManager.
            MinimizeToTrayEnabled = earlyConfig.Model.MinimizeToTray;
            var theme = new ThemeManager(earlyConfig);
            theme.Apply();

            var needsWizard   = false;
            var vhciRebootRequired = false;
            var stateDesc      = "";
            // Queried once here; the wizard's OnFinished does not re-check this service.
            var udeStatus      = ServiceController.QueryStatus("usbip2_ude");
            // Only the existence of config.ini under the common application data folder is tested;
            // its contents are not read.
            var modeApplied    = File.Exists(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "fennefen", "config.ini"));
            var udeDown        = !IsWorkingStatus(udeStatus);
            // One health result feeds vhciOk, vhciRebootRequired and the driver-switch test below,
            // so the three always agree.
            var health         = new ServiceController().VhciHealthCheck();
            var vhciOk         = health == VhciHealth.Ok;
            vhciRebootRequired = health == VhciHealth.RebootRequired;

            // Driver replaced but the reboot hasn't happened yet (DriverSwitchMarker
            // exists and health is not Ok). The engine is held until the switch
            // completes; if a reboot already happened, manual recovery is needed.
            var switchFailed   = false;
            // A marker with Ok health counts as a finished switch and skips this block; a marker
            // with any other health holds the engine and splits on whether a reboot already
            // happened since staging.
            if (DriverSwitchPending(health))
            {
                DaemonClient.HoldForDriverSwitch = true;
                if (DriverSwitchMarker.RebootedSinceStaging())
                {
                    switchFailed = true;
                    Logger.Log("App startup: driver switch did not happen at boot (staged {0}, health {1}) — manual driver recovery needed, engine held",
                        DriverSwitchMarker.StagedVersion(), health);
                }
                else
                {
                    vhciRebootRequired = true;
                    Logger.Log("App startup: driver switch pending (staged {0}, health {1}) — engine held until reboot",
                        DriverSwitchMarker.StagedVersion(), health);
                }
            }
            // Example: health RebootRequired with no marker gives false, so no wizard and the main
            // window opens with the reboot flag; any other non-Ok health without a marker gives
            // true; a failed switch forces true even when health is RebootRequired.
            var vhciNeedsSetup = (!vhciOk && !vhciRebootRequired) || switchFailed;

            var payloadOutdated = false;
            // A throwing check is logged and leaves payloadOutdated false, so a failed check never
            // forces the wizard.
            try
            {
                if (AppInstaller.HasEmbeddedPayload())
                {
                    // Either the installed copy or the portable copy being present but not current
                    // counts; without an embedded payload nothing is compared.
                    payloadOutdated =
                        (AppInstaller.PayloadInstalled() && !AppInstaller.PayloadUpToDate())
                        || (AppInstaller.PayloadInstalledPortable() && !AppInstaller.PayloadUpToDatePortable());
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("payload update check", ex);
            }

            // Example: ude Running, vhci Ok, config.ini present and payload current gives false,
            // so the main window starts directly.
            needsWizard        = udeDown || vhciNeedsSetup || !modeApplied || payloadOutdated;
            stateDesc          = $"ude={udeStatus} vhci={health} modeApplied={modeApplied} "
                               + $"payloadOutdated={payloadOutdated} → wizard={needsWizard}";
            Logger.Log("App startup: {0}", stateDesc);

            // --tray flag → hide, unless the wizard is needed.
            var hideMain = trayFlag && !needsWizard;

            if (needsWizard)
            {
                var setupVm = new SetupWizardViewModel();
                var setup = new Views.SetupWizardWindow { DataContext = setupVm };
                // Runs after the user finishes the wizard, which may have changed the drivers, so
                // health is checked again; the closure writes to the captured vhciRebootRequired
                // before passing it on.
                setupVm.OnFinished = () =>
                {
                    var finishedHealth = new ServiceController().VhciHealthCheck();
                    if (DriverSwitchPending(finishedHealth))
                    {
                        vhciRebootRequired = true;
                        DaemonClient.HoldForDriverSwitch = true;
                        Logger.Log("Wizard done: driver switch pending (health {0}) — engine held until reboot", finishedHealth);
                    }
                    else if (DaemonClient.HoldForDriverSwitch)
                    {
                        // A hold set at startup is released here once the marker is gone or health
                        // is Ok.
                        DaemonClient.HoldForDriverSwitch = false;
                        vhciRebootRequired = false;
                        Logger.Log("Wizard done: driver switch completed (health {0}) — engine released", finishedHealth);
                    }
                    StartMainWindowForMode(desktop, earlyConfig, theme, hideMain, vhciRebootRequired);
                };
                // hideMain is always false on this path, so StartMainWindowForMode will replace
                // the wizard as MainWindow when it runs.
                desktop.MainWindow = setup;
                setup.Show();
            }
            else
                StartMainWindowForMode(desktop, earlyConfig, theme, hideMain, vhciRebootRequired);
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// True only while the marker exists and health is not Ok.
    /// </summary>
    private static bool DriverSwitchPending(VhciHealth health) =>
        DriverSwitchMarker.Exists() && health != VhciHealth.Ok;

    /// <summary>
    /// Wires the taskbar tray icon. Left-click restores the main window
    /// via <see cref="ShowAndFocus"/>. Context menu: Show, Settings, Quit. Sets
    /// <see cref="MinimizeToTrayEnabled"/> to false if TrayIcons is unexpectedly
    /// empty so close-and-quit fallback kicks in (never hide without a visible
    /// tray affordance).
    /// </summary>
    private void WireTrayIcon(Views.MainWindow mainWin, ConfigManager config)
    {
        // The icon declared in App.axaml is collection[0]; only that first icon is wired.
        var collection = TrayIcon.GetIcons(this);
        if (collection is null || collection.Count == 0)
        {
            Logger.Log("Tray icons collection empty; minimize-to-tray disabled");
            MinimizeToTrayEnabled = false;
            return;
        }

        var icon = collection[0];
        icon.IsVisible = true;
        icon.Clicked += (_, _) => ShowAndFocus(mainWin);
        if (icon.Menu is { } tray)
        {
            foreach (var item in tray.Items)
            {
                if (item is not NativeMenuItem mi) continue;
                // Headers are matched against the English text in App.axaml and then replaced by
                // localized text, so each case label must equal the XAML Header exactly or that
                // item gets no handler.
                switch (mi.Header)
                {
                    case "Show fennefen":
                        mi.Click += (_, _) => ShowAndFocus(mainWin);
                        mi.Header = L.T("Tray_Show");
                        break;
                    case "Settings…":
                        // If the DataContext is not a MainWindowViewModel, only the window is
                        // shown.
                        mi.Click += (_, _) =>
                        {
                            ShowAndFocus(mainWin);
                            (mainWin.DataContext as MainWindowViewModel)?.OpenSettings();
                        };
                        mi.Header = L.T("Tray_Settings");
                        break;
                    case "Quit":
                        mi.Click += (_, _) =>
                        {
                            // Best-effort autosave so runtime clicks (Clear, X,
                            // column toggles) survive the quit. Belt-and-suspenders
                            // alongside the ShutdownRequested-time save below.
                            try { config.Save(); }
                            catch (Exception ex) { Logger.LogException("Tray Quit save", ex); }
                            // Runs after the save attempt so a failed save still quits.
                            RequestShutdown();
                        };
                        mi.Header = L.T("Tray_Quit");
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Restores, activates, and focus-steals the given window. Makes it
    /// the lifetime's MainWindow if none is set yet.
    /// </summary>
    private static void ShowAndFocus(Window win)
    {
        // Posted to the UI thread because callers include the pipe listener running on a
        // thread-pool task.
        Dispatcher.UIThread.Post(() =>
        {
            // A window that started hidden under --tray becomes MainWindow on its first show here.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d && d.MainWindow is null)
            {
                d.MainWindow = win;
            }
            if (win.WindowState == WindowState.Minimized)
                win.WindowState = WindowState.Normal;
            if (!win.IsVisible)
                win.Show();
            win.Activate();
            // Setting Topmost and clearing it at once raises the window above others without
            // leaving it pinned on top.
            win.Topmost = true;
            win.Topmost = false;
        });
    }

    /// <summary>
    /// Bring the main window to foreground when a second GUI instance was
    /// launched (Start Menu / Task Manager double-click while the tray hide-flow is
    /// holding the engine running in the background). Falls back to the cached
    /// main window if the lifetime has no MainWindow yet.
    /// </summary>
    public static void ShowMainWindowFromTray()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime d)
        {
            // Prefers the lifetime's MainWindow and falls back to the cached window when the main
            // window started hidden.
            var win = d.MainWindow ?? s_mainWindow;
            if (win is not null)
                ShowAndFocus(win);
        }
    }

    private void StartMainWindowForMode(IClassicDesktopStyleApplicationLifetime desktop, ConfigManager config, ThemeManager theme, bool hideMain, bool rebootRequired)
    {
        var client = new DaemonClient(config);
        var vm = new MainWindowViewModel(config, client, theme);
        // Started without awaiting, so the window opens while the client connects; faults of that
        // task are not observed here. Started once the view model has subscribed to Connected.
        _ = client.StartAsync();
        vm.RebootRequired = rebootRequired;
        // The banner text is set only while the engine is held for a driver switch.
        if (DaemonClient.HoldForDriverSwitch)
            vm.RebootRequiredText = L.T("Main_DriverSwitchBanner");
        var main = new MainWindow { DataContext = vm };
        // Cache globally so ShowMainWindowFromTray can reach the window even
        // while it starts hidden and isn't the lifetime's MainWindow yet.
        s_mainWindow = main;
        // WireTrayIcon can set MinimizeToTrayEnabled to false, which is why it runs before the
        // check below: with no tray icon the window is shown even under --tray.
        WireTrayIcon(main, config);
        if (hideMain && MinimizeToTrayEnabled)
        {
            Logger.Log("Startup: --tray — main window starts hidden (engine runs; window opens from the tray icon or a second GUI launch)");
            // Main window handle NOT set until the user explicitly opens it.
            // That prevents lifetime-shutdown dispose from firing before the user sees
            // the window. ShowAndFocus sets it when the window is first shown.
        }
        else
        {
            desktop.MainWindow = main;
            main.Show();
        }
        // On shutdown the client is disposed and the config saved; this Save is not wrapped in a
        // try.
        desktop.ShutdownRequested += (_, _) =>
        {
            client.Dispose();
            // Belt-and-suspenders — also save when a shutdown
            // is requested outside the titlebar X close path (e.g. if dispose
            // gets swallowed by Avalonia's internal shutdown routine.
            config.Save();
        };
    }
}
