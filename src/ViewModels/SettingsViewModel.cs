using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fennefen.Gui.Models;
using Fennefen.Gui.Services;
using Avalonia.Controls.ApplicationLifetimes;
using Fennefen.Gui.Views;

namespace Fennefen.Gui.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly IServiceController _svc;
    /// <summary>Indirection so tests can swap <see cref="EngineHost.IsRunning"/>
    /// without standing up a real engine.</summary>
    private readonly Func<bool> _engineHosted;

    [ObservableProperty] private string _serviceStatus = "Querying…";
    [ObservableProperty] private bool _isWorking;

    [ObservableProperty] private string _userConfigPath = "";
    [ObservableProperty] private string _systemConfigPath = "";
    [ObservableProperty] private string _themePreference = "auto";
    [ObservableProperty] private string _logLevel = "info";
    [ObservableProperty] private string _language = "auto"; // auto | en | ru
    [ObservableProperty] private bool _minimizeToTray = true;
    [ObservableProperty] private bool _detachOnLock;
    /// <summary>"start at logon" — when on, the app auto-launches at the
    /// user's Windows sign-in. Reads from <see cref="LogonAutostart"/>
    /// (truth lives there, not in the config model). The change handler
    /// enables/disables the autostart entry directly and never persists
    /// to config.model.</summary>
    [ObservableProperty] private bool _startAtLogon;

    /// <summary>The start-at-logon toggle is only offered in user mode.</summary>
    public bool ShowStartAtLogon => IsUserMode;

    // True once we've synced _startAtLogon from the registry. Until then
    // the OnStartAtLogonChanged handler is inert — otherwise the sync
    // write below would re-enter OnStartAtLogonChanged and write the
    // autostart entry again.
    private bool _startAtLogonReady;

    private void SyncStartAtLogon()
    {
        _startAtLogonReady = false;
        StartAtLogon = LogonAutostart.IsEnabled();
        _startAtLogonReady = true;
    }
    public string DaemonLogPath => System.IO.Path.Combine(
        IsModeService
            ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "fennefen", "daemon.log");

    /// <summary>Path of the engine's config.ini — it lives in the same folder
    /// as <see cref="DaemonLogPath"/>.</summary>
    public string DaemonConfigPath => Path.Combine(
        IsModeService
            ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
            : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "fennefen", "config.ini");

    public bool IsServiceRunning => ServiceStatus == "running";
    public bool IsServiceStopped => ServiceStatus == "stopped";
    public bool IsServiceNotInstalled => ServiceStatus == "not_installed";

    /// <summary>Short, friendly status text shown next to the small coloured
    /// status dot. The dot itself already conveys the state — this label
    /// just names it.</summary>
    public string ServiceStatusFriendly => ComposeStatusFriendly(ServiceStatus, _runFlavor);

    /// <summary>Pure formatter — kept testable (no SettingsViewModel
    /// instantiation needed). <paramref name="status"/> is the
    /// <c>ServiceStatus</c> ("running" / "stopped" / "not_installed" /
    /// "binary_not_found" / ...). <paramref name="flavor"/> is the <c>_runFlavor</c>,
    /// only meaningful when status == "running":
    /// "inproc" | "process" | "service" | "". Returns the locale-aware
    /// label to show in the status text.</summary>
    public static string ComposeStatusFriendly(string status, string flavor)
    {
        return status switch
        {
            "not_installed" => Fennefen.Gui.Localization.L.T("Status_NotInstalled"),
            "stopped" => Fennefen.Gui.Localization.L.T("Status_Stopped"),
            "running" => flavor switch
            {
                "inproc" => Fennefen.Gui.Localization.L.T("Status_RunningInproc"),
                "process" => Fennefen.Gui.Localization.L.T("Status_RunningProcess"),
                "service" => Fennefen.Gui.Localization.L.T("Status_RunningService"),
                _ => Fennefen.Gui.Localization.L.T("Status_Running"),
            },
            "start_pending" => Fennefen.Gui.Localization.L.T("Status_Starting"),
            "stop_pending" => Fennefen.Gui.Localization.L.T("Status_Stopping"),
            "binary_not_found" => Fennefen.Gui.Localization.L.T("Status_BinaryNotFound"),
            "spawn_failed" => Fennefen.Gui.Localization.L.T("Status_SpawnFailed"),
            _ => Fennefen.Gui.Localization.L.F("Status_Unknown", status),
        };
    }

    /// <summary>Section header for the engine-mode block — announces WHICH
    /// mode the user is in (user vs Service).</summary>
    public string EngineSectionTitle => IsServiceMode
        ? Fennefen.Gui.Localization.L.T("Settings_ModeService")
        : Fennefen.Gui.Localization.L.T("Settings_EngineTitle");

    /// <summary>The little coloured dot next to the engine status.</summary>
    public IBrush StatusDotBrush => ServiceStatus switch
    {
        "running" => new SolidColorBrush(Avalonia.Media.Color.Parse("#10B981")), // emerald
        "start_pending" => new SolidColorBrush(Avalonia.Media.Color.Parse("#F59E0B")), // amber
        "stop_pending" => new SolidColorBrush(Avalonia.Media.Color.Parse("#F59E0B")), // amber
        "stopped" => new SolidColorBrush(Avalonia.Media.Color.Parse("#EF4444")), // red
        "not_installed" => new SolidColorBrush(Avalonia.Media.Color.Parse("#9CA3AF")), // neutral
        _ => new SolidColorBrush(Avalonia.Media.Color.Parse("#EF4444")),
    };

    /// <summary>Operating mode of the daemon. "user" (or not yet known) =
    /// same-privilege user session, the default. "service" = the engine runs
    /// as an installed Windows service.</summary>
    public bool IsUserMode => OperationMode == "" || OperationMode == "user";
    public bool IsServiceMode => OperationMode == "service";

    // Compatibility aliases — old XAML referenced IsModePersonal/IsModeService.
    public bool IsModePersonal => IsUserMode;
    public bool IsModeService => IsServiceMode;

    /// <summary>Subtitle text on the operation-mode card.</summary>
    public string ModeDescription => IsModeService
        ? Fennefen.Gui.Localization.L.T("Settings_ModeServiceDesc")
        : Fennefen.Gui.Localization.L.T("Settings_ModeUserDesc");

    /// <summary>Read-only list of the config files and per-server client key
    /// files in effect, surfaced on Settings so the user can audit them.</summary>
    public System.Collections.Generic.List<KeyPathEntry> PathRows
    {
        get
        {
            var rows = new System.Collections.Generic.List<KeyPathEntry>();

            rows.Add(new KeyPathEntry
            {
                Label = "Engine config",
                Path = DaemonConfigPath,
                IsInherited = false,
            });

            if (!string.IsNullOrEmpty(SystemConfigPath) && System.IO.File.Exists(SystemConfigPath))
            {
                rows.Add(new KeyPathEntry
                {
                    Label = "System config (read-only, layered under user config)",
                    Path = SystemConfigPath,
                    IsInherited = true,
                });
            }

            foreach (var s in _config.Model.Servers)
            {
                rows.Add(new KeyPathEntry
                {
                    Label = $"Server '{s.Name}'",
                    Path = string.IsNullOrEmpty(s.ClientKeyFile)
                        ? "(not configured)"
                        : s.ClientKeyFile,
                    IsInherited = string.IsNullOrEmpty(s.ClientKeyFile),
                });
            }

            return rows;
        }
    }


    private string _runFlavor = "";   // "" | "inproc" | "process" | "service"
    [ObservableProperty] private string _operationMode = "";  // "" | "user" | "service"
    private readonly ConfigManager _config;
    private readonly ThemeManager _theme;
    private readonly Fennefen.Gui.Services.IDaemonClient? _daemon;
    private Fennefen.Gui.Services.IDaemonApi? _api;

    public SettingsViewModel(
        ConfigManager config,
        ThemeManager theme,
        Fennefen.Gui.Services.DaemonClient? daemon = null,
        Fennefen.Gui.Services.IServiceController? svc = null,
        Fennefen.Gui.Services.IDaemonApi? api = null,
        Func<bool>? engineHosted = null)
    {
        _config = config;
        _theme = theme;
        _daemon = daemon;
        _engineHosted = engineHosted ?? EngineHost.IsRunning;
        // Tests may pass _api directly; otherwise it wraps the daemon client,
        // or stays null when there is no daemon client.
        _api = api
            ?? (daemon is not null ? new Fennefen.Gui.Services.DaemonApi(daemon) : null);
        _svc = svc ?? new Fennefen.Gui.Services.ServiceController();
        UserConfigPath = config.UserConfigPath;
        SystemConfigPath = config.SystemConfigPath;
        ThemePreference = theme.Preference;
        LogLevel = _config.Model.LogLevel ?? "info";
        _language = _config.Model.Language ?? "auto";
        _minimizeToTray = _config.Model.MinimizeToTray;
        _detachOnLock = _config.Model.DetachOnLock;
        // Read live from the registry — it is the single source
        // of truth for "did the user ask for autostart?".
        _startAtLogon = LogonAutostart.IsEnabled();
        _startAtLogonReady = true;   // every future change is user-intent
        RefreshStatusAsync();
    }

    [RelayCommand]
    public async Task RefreshStatusAsync()
    {
        ServiceStatus = await _svc.GetStatusAsync();

        // In user mode the daemon may be running as a user-mode process
        // rather than a service; we want the status to reflect that instead
        // of the service controller's view.
        var detectedMode = "";
        try { detectedMode = await _svc.GetModeAsync(); } catch { }
        bool userOnly = detectedMode == "user" || string.IsNullOrEmpty(detectedMode);
        if (userOnly && _daemon is not null)
        {
            bool ipcUp = _daemon.IsConnected;
            ServiceStatus = ipcUp ? "running" : "stopped";
            // The friendly-status line names the flavor of the running
            // engine: hosted in this process or a separate process.
            _runFlavor = !ipcUp ? "" : (_engineHosted() ? "inproc" : "process");
        }
        else
        {
            _runFlavor = userOnly ? "" : "service";
        }

        OnPropertyChanged(nameof(IsServiceRunning));
        OnPropertyChanged(nameof(IsServiceStopped));
        OnPropertyChanged("IsServiceInstalled");
        OnPropertyChanged(nameof(IsServiceNotInstalled));
        OnPropertyChanged(nameof(ServiceStatusFriendly));
        OnPropertyChanged(nameof(StatusDotBrush));
        if (!string.IsNullOrEmpty(detectedMode)) OperationMode = detectedMode;
        OnPropertyChanged(nameof(IsModePersonal));
        OnPropertyChanged(nameof(IsModeService));
        OnPropertyChanged(nameof(IsUserMode));
        OnPropertyChanged(nameof(IsServiceMode));
        SyncStartAtLogon();
        OnPropertyChanged(nameof(ShowStartAtLogon));
        OnPropertyChanged("OperationModeFriendly");
        OnPropertyChanged(nameof(ModeDescription));
        OnPropertyChanged(nameof(EngineSectionTitle));
        OnPropertyChanged(nameof(DaemonLogPath));
        OnPropertyChanged(nameof(DaemonConfigPath));
        OnPropertyChanged("ClientKeyPath");
        OnPropertyChanged("KeyPaths");
        OnPropertyChanged(nameof(PathRows));
        OnPropertyChanged("HasServerKeys");
    }

    private async Task SwitchModeAsync(string newMode)
    {
        IsWorking = true;
        try { await _svc.SetModeAsync(newMode); }
        catch (Exception ex) { Fennefen.Gui.Services.Logger.LogException("SwitchMode", ex); }
        finally { IsWorking = false; }
        await RefreshStatusAsync();
    }
    [RelayCommand] private Task SwitchToPersonalAsync() => SwitchModeAsync("user");
    [RelayCommand] private Task SwitchToServiceAsync() => SwitchModeAsync("service");

    [RelayCommand]
    private async Task StartServiceAsync()
    {
        IsWorking = true;
        try
        {
            if (IsServiceMode) await _svc.StartAsync();
            else if (_daemon != null)
            {
                // user-mode "Start" = engine comes up. After it returns,
                // RefreshStatusAsync picks up IsConnected=true → ServiceStatus="running"
                // and the indicator dot flips.
                try { await _daemon.StartAsync(); }
                catch (Exception ex) { Fennefen.Gui.Services.Logger.LogException("StartDaemon", ex); }
            }
        }
        catch (Exception ex) { Fennefen.Gui.Services.Logger.LogException("StartService", ex); }
        finally { IsWorking = false; }
        await RefreshStatusAsync();
    }

    [RelayCommand]
    private async Task RestartServiceAsync()
    {
        IsWorking = true;
        try
        {
            if (IsServiceMode)
            {
                await _svc.StopAsync();
            }
            else if (_api != null)
            {
                // Tell the engine to terminate before starting it again.
                try { await _api.QuitDaemonAsync(); }
                catch (Exception ex) { Fennefen.Gui.Services.Logger.LogException("RestartQuit", ex); }
            }
            for (int i = 0; i < 50; i++)
            {
                await Task.Delay(200);
                await RefreshStatusAsync();
                bool svcDown = IsServiceStopped || IsServiceNotInstalled;
                bool procDown = IsServiceMode || !AnyDaemonProcessRunning();
                if (svcDown && procDown) break;
            }
            if (IsServiceMode)
            {
                await _svc.StartAsync();
            }
            else if (_daemon != null)
            {
                try { await _daemon.StartAsync(); }
                catch (Exception ex) { Fennefen.Gui.Services.Logger.LogException("RestartStart", ex); }
            }
        }
        catch (Exception ex)
    {
        Fennefen.Gui.Services.Logger.LogException("RestartService", ex);
    }
        finally { IsWorking = false; }
        await RefreshStatusAsync();
    }

    [RelayCommand]
    private async Task StopServiceAsync()
    {
        IsWorking = true;
        try
        {
            // Sticky "user explicitly stopped" — so the daemon client doesn't
            // silently bring the engine back up after the user's click.
            if (_daemon != null) _daemon.UserExplicitStop = true;

            if (IsServiceMode) await _svc.StopAsync();
            else if (_api != null)
            {
                // user-mode "Stop" = engine terminates. No blind Sleep — the
                // RefreshStatusAsync below picks up IsConnected=false.
                try { await _api.QuitDaemonAsync(); }
                catch (Exception ex) { Fennefen.Gui.Services.Logger.LogException("QuitDaemon", ex); }
            }
        }
        catch (Exception ex) { Fennefen.Gui.Services.Logger.LogException("StopService", ex); }
        finally { IsWorking = false; }
        await RefreshStatusAsync();
    }

    [RelayCommand]
    private void OpenDaemonLog()
    {
        // daemon.log lives next to config.ini. OpenInExplorerOrEditor uses
        // ProcessStartInfo.UseShellExecute=true so the OS opens it in the
        // user's associated editor (or explorer for a folder).
        OpenInExplorerOrEditor(DaemonLogPath);
    }

    [RelayCommand]
    private void OpenGuiLog()
    {
        // gui.log lives wherever Logger.Path resolved. If that is empty we
        // fall back to %LOCALAPPDATA%\nioeusb\gui.log; if the file doesn't
        // exist OpenInExplorerOrEditor shows the parent folder instead.
        var p = Fennefen.Gui.Services.Logger.Path;
        if (string.IsNullOrEmpty(p))
            p = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "fennefen", "gui.log");
        OpenInExplorerOrEditor(p);
    }

    private static void OpenInExplorerOrEditor(string p)
    {
        try
        {
            if (File.Exists(p))
                Process.Start(new ProcessStartInfo { FileName = p, UseShellExecute = true });
            else
            {
                string? dir = Path.GetDirectoryName(p);
                if (!string.IsNullOrEmpty(dir))
                    Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
            }
        }
        catch (Exception ex) { Fennefen.Gui.Services.Logger.LogException("OpenInExplorerOrEditor", ex); }
    }

    // ----- Setup Wizard launch -----
    // Reachable from the engine status card on Settings, which is the page the
    // user is most likely to click when everything fails to connect.
    // The wizard is owned by the desktop main window when there is one;
    // otherwise it is shown without a parent.
    [RelayCommand]
    private void RunSetupWizard()
    {
        try
        {
            var vm = new SetupWizardViewModel();
            var wizard = new SetupWizardWindow { DataContext = vm };
            vm.OnFinished = () => wizard.Close();

            Avalonia.Controls.Window? parent =
                (Avalonia.Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
            if (parent is not null && !ReferenceEquals(parent, wizard))
                wizard.Show(parent);
            else
                wizard.Show();
        }
        catch (Exception ex) { Fennefen.Gui.Services.Logger.LogException("RunSetupWizard", ex); }
    }

    // The indices/expected strings for the language combo — kept here so tests
    // can verify the ↔ property mapping without touching the View. Must stay
    // in sync with LanguageCombo.Items order in SettingsWindow.axaml.
    public int LanguageIndex
    {
        get => Language switch { "en" => 1, "ru" => 2, _ => 0 };
        set
        {
            string next = value switch { 1 => "en", 2 => "ru", _ => "auto" };
            if (next != Language) Language = next;
        }
    }

    /// <summary>Same binding pattern for the theme combo.</summary>
    public int ThemePreferenceIndex
    {
        get => ThemePreference switch { "light" => 1, "dark" => 2, _ => 0 };
        set
        {
            string next = value switch { 1 => "light", 2 => "dark", _ => "auto" };
            if (next != ThemePreference) ThemePreference = next;
        }
    }

    /// <summary>And for the verbosity combo — same pattern. Used by
    /// <see cref="SettingsWindow"/>'s LogLevelCombo.</summary>
    public int LogLevelIndex
    {
        get => LogLevel switch { "debug" => 1, "trace" => 2, _ => 0 };
        set
        {
            string next = value switch { 1 => "debug", 2 => "trace", _ => "info" };
            if (next != LogLevel) LogLevel = next;
        }
    }

    partial void OnThemePreferenceChanged(string value)
    {
        if (value != _theme.Preference) _theme.Preference = value;
        OnPropertyChanged(nameof(ThemePreferenceIndex));
    }

    partial void OnLogLevelChanged(string value)
    {
        if (value != _config.Model.LogLevel)
        {
            _config.Model.LogLevel = value;
            try { _config.Save(); }
            catch (Exception ex) { Fennefen.Gui.Services.Logger.LogException("Save log level", ex); }
        }
        OnPropertyChanged(nameof(LogLevelIndex));
    }

    partial void OnLanguageChanged(string value)
    {
        if (value != _config.Model.Language)
        {
            _config.Model.Language = value;
            try { _config.Save(); }
            catch (Exception ex) { Fennefen.Gui.Services.Logger.LogException("Save language", ex); }
        }
        OnPropertyChanged(nameof(LanguageIndex));
    }

    partial void OnMinimizeToTrayChanged(bool value)
    {
        _config.Model.MinimizeToTray = value;
        App.MinimizeToTrayEnabled = value;
        try { _config.Save(); }
        catch (Exception ex) { Fennefen.Gui.Services.Logger.LogException("Save MinimizeToTray", ex); }
    }

    partial void OnDetachOnLockChanged(bool value)
    {
        _config.Model.DetachOnLock = value;
        try { _config.Save(); }
        catch (Exception ex) { Fennefen.Gui.Services.Logger.LogException("Save DetachOnLock", ex); }
    }

    partial void OnStartAtLogonChanged(bool value)
    {
        if (!_startAtLogonReady) return;
        bool ok = value ? LogonAutostart.Enable() : LogonAutostart.Disable();
        if (!ok)
        {
            Fennefen.Gui.Services.Logger.Log(
                "LogonAutostart: failed to " + (value ? "enable" : "disable")
                + " — reverting toggle to actual registry state");
            _startAtLogonReady = false;
            StartAtLogon = LogonAutostart.IsEnabled();
            _startAtLogonReady = true;
        }
    }

    /// <summary>Opens the daemon's singleton mutex name with the same naming
    /// scheme the daemon writes — succeeds iff another fennefen daemon
    /// process is alive. Cheap (kernel name lookup, no IO).</summary>
    private static bool IsDaemonSingletonMutexHeld()
    {
        try
        {
            string? sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value;
            if (string.IsNullOrEmpty(sid)) return false;
            using var existing = System.Threading.Mutex.OpenExisting($@"Local\fennefen-singleton-{sid}");
            return true;
        }
        catch (System.Threading.WaitHandleCannotBeOpenedException) { return false; }
        catch { return false; }
    }

    private static bool AnyDaemonProcessRunning() => IsDaemonSingletonMutexHeld();

}
