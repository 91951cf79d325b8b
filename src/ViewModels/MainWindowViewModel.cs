using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fennefen.Gui.Localization;
using Fennefen.Gui.Models;
using Fennefen.Gui.Services;

namespace Fennefen.Gui.ViewModels;

public sealed partial class MainWindowViewModel : ObservableObject
{
    // Per-busid cooldown for handover requests: coalesces click-spam into one
    // RPC per window.
    private static readonly TimeSpan HandoverCooldown = TimeSpan.FromSeconds(3);

    // Session-away confirmation grace and the reattach settle window.
    private const int GraceMs = 3000;
    private const int SettleMaxMs = 15000;
    private const int SettlePollMs = 500;

    // One pending handover request read off the events socket, queued until
    // the handler shows the main-window dialog.
    private readonly record struct PendingHandover(
        string? Server, string Busid, string Requester, string Name, DateTime Deadline);

    private readonly ConfigManager _config;
    private readonly IDaemonClient _daemon;
    private readonly IDaemonApi _api;
    private readonly ThemeManager _theme;
    private readonly AutostartManager _autostart = new();
    private CancellationTokenSource? _deviceLoadCts;
    private readonly AttachmentTracker _attached = new();
    private readonly DispatcherTimer _reconnectTimer;
    private readonly DispatcherTimer _deviceRefreshTimer;
    private readonly DispatcherTimer _serverRefreshTimer;
    private DispatcherTimer? _countdownTimer;
    // Busids in the autostart config. Consulted on device_added to decide
    // whether to attach automatically; refreshed before each device load.
    private readonly HashSet<string> _autostartBusids = new();
    // Last server that yielded a successful RefreshDevicesAsync.
    // Used alongside HasDevicesError to distinguish a transient refresh failure
    // (cached devices remain visible) from a first-load failure (fatal state).
    private string? _lastSuccessServer;

    // Per-busid time of the user's most recent manual detach on each server.
    // A scheduled auto-reattach is skipped when the board has since been
    // detached by the user.
    private readonly ConcurrentDictionary<(string, string), DateTime> _userDetachedAt = new();

    // Per-busid cooldown for handover RPCs. Main-thread only.
    private readonly Dictionary<string, DateTime> _handoverCooldownUntil = new();

    // Sessions this GUI detached on session lock; re-attached on unlock.
    // Main-thread only.
    private readonly HashSet<(string server, string busid)> _detachedOnLock = new();
    // The in-flight reattach batch's cancel hook. Main-thread only.
    private CancellationTokenSource? _reattachOnUnlock;

    // The session-away grace: session-away starts it, a session-back
    // notification cancels it, so a short blip does not stop the engine.
    private CancellationTokenSource? _sessionAwayGrace;

    // Busid of the stalled device whose StatusText we set (cleared on recovery)
    private string? _stallStatusBusid;
    // Server the stall was reported for: busids are not global keys.
    private string? _stallStatusServer;
    // The StatusText value we set ourselves, so the recovery handler only
    // overwrites StatusText when it still holds our stall string.
    private string? _stallStatusText;

    // Servers that announced handover support.
    private readonly HashSet<string> _handoverServers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Queue<PendingHandover> _handoverQueue = new();
    private bool _handoverPumpRunning;

    public ObservableCollection<ServerListItem> Servers { get; } = new();
    public ObservableCollection<DeviceModel> Devices { get; } = new();
    public ObservableCollection<DeviceGroup> GroupedDevices { get; } = new();

    public ToastViewModel Toast { get; } = new();

    [ObservableProperty]
    private ServerListItem? _selectedServer;

    [ObservableProperty]
    private string _statusText = L.T("Main_Starting");

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEngineHeld))]
    [NotifyPropertyChangedFor(nameof(EngineHeldBanner))]
    private string? _engineHeldBy;

    public bool IsEngineHeld => !string.IsNullOrEmpty(EngineHeldBy);
    public string EngineHeldBanner => IsEngineHeld
        ? L.F("Main_EngineHeldBanner", EngineHeldBy)
        : "";

    [ObservableProperty]
    private bool _rebootRequired;

    // The reboot banner's text: the plain reboot notice, or App's
    // driver-switch notice while the engine is held for that reboot.
    [ObservableProperty]
    private string _rebootRequiredText = L.T("Main_RebootRequiredBanner");

    [ObservableProperty]
    private bool _isLoadingDevices;

    [ObservableProperty]
    private bool _hasDevicesError;

    [ObservableProperty]
    private string _devicesErrorText = "";

    [ObservableProperty]
    private bool _useCompactView;

    private bool _userPickedCompact;

    /// <summary>
    /// True when no server has been added yet.
    /// </summary>
    public bool IsEmpty => Servers.Count == 0;
    public bool SelectedIsEmpty => SelectedServer != null
        && !IsLoadingDevices
        && !HasDevicesError
        && Devices.Count == 0;

    /// <summary>
    /// True when at least one device is available to render. Used to decide
    /// whether to show the DeviceListView or the empty-state panel.
    /// IsLoadingDevices is excluded so stale devices from a previous server
    /// don't flash in during load.
    /// </summary>
    public bool HasDevices => !IsLoadingDevices && Devices.Count > 0;

    /// <summary>
    /// True when a background refresh failed but there are cached devices
    /// to display. Show the list + a non-blocking in-card "Cached" pill.
    /// </summary>
    public bool HasStaleDevices => HasDevicesError && Devices.Count > 0;

    /// <summary>
    /// True when a refresh failed AND there are no cached devices.
    /// Show the persistent error state only in this case.
    /// </summary>
    public bool HasFatalError => HasDevicesError && Devices.Count == 0;

    /// <summary>
    /// Human label for the daemon's mode (service or user), shown in the status bar.
    /// </summary>
    public string ModeLabel => _daemon.IsServiceMode
        ? L.T("Main_ModeService")
        : L.T("Main_ModeUser");
    public string AppVersion => Assembly.GetExecutingAssembly()
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";

    public MainWindowViewModel(ConfigManager config, IDaemonClient daemon,
                               ThemeManager theme, IDaemonApi? api = null)
    {
        _config = config;
        _daemon = daemon;
        _theme = theme;
        _api = api ?? new DaemonApi((DaemonClient)daemon);

        foreach (var s in _config.Model.Servers)
        {
            Servers.Add(new ServerListItem
            {
                Name = s.Name,
                HostPort = $"{s.Host}:{s.Port}",
                State = ServerConnectionState.Unknown,
            });
        }
        SelectedServer = Servers.Count > 0 ? Servers[0] : null;

        _daemon.Connected += OnDaemonConnected;
        _daemon.Disconnected += OnDaemonDisconnected;
        _daemon.StatusChanged += OnDaemonStatusChanged;
        _daemon.ModeChanged += (_, _) => Dispatcher.UIThread.Post(
            () => OnPropertyChanged(nameof(ModeLabel)));
        // Recompute the compact view whenever the device list grows/shrinks, since
        // Devices.Remove/Clear fire CollectionChanged.
        Devices.CollectionChanged += (_, _) => RecomputeCompactAuto();
        Devices.CollectionChanged += (_, _) => RegroupDevices();
        Devices.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(HasStaleDevices));
            OnPropertyChanged(nameof(HasFatalError));
        };

        StatusText = _daemon.DiagnosticStatus;
        // Start draining the daemon's event channel.
        _ = Task.Run(ConsumeEventsAsync);

        _reconnectTimer = new DispatcherTimer(TimeSpan.FromSeconds(3), DispatcherPriority.Background, OnReconnectTick);
        _reconnectTimer.Start();

        // 30 s device poll: keeps the card list in sync with the daemon even
        // when no event arrives.
        _deviceRefreshTimer = new DispatcherTimer(
            TimeSpan.FromSeconds(30), DispatcherPriority.Background, OnDeviceRefreshTick);
        _deviceRefreshTimer.Start();

        // 60 s server-list poll. Catches servers that were removed/added
        // outside this GUI session and surfaces them in the sidebar. Only runs
        // when the daemon pipe is connected.
        _serverRefreshTimer = new DispatcherTimer(
            TimeSpan.FromSeconds(60), DispatcherPriority.Background, OnServerRefreshTick);
        _serverRefreshTimer.Start();

        RecomputeCompactAuto();
    }

    partial void OnSelectedServerChanged(ServerListItem? value)
    {
        Devices.Clear();
        _lastSuccessServer = null;
        HasDevicesError = false;
        DevicesErrorText = "";
        OnPropertyChanged(nameof(HasDevices));
        OnPropertyChanged(nameof(SelectedIsEmpty));
        OnPropertyChanged(nameof(HasStaleDevices));
        OnPropertyChanged(nameof(HasFatalError));
        _ = RefreshDevicesAsync();
    }

    partial void OnIsLoadingDevicesChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectedIsEmpty));
        OnPropertyChanged(nameof(HasDevices));
    }

    partial void OnHasDevicesErrorChanged(bool value)
    {
        OnPropertyChanged(nameof(SelectedIsEmpty));
        OnPropertyChanged(nameof(HasDevices));
        OnPropertyChanged(nameof(HasStaleDevices));
        OnPropertyChanged(nameof(HasFatalError));
    }

    private void RecomputeCompactAuto()
    {
        if (_userPickedCompact) return;
        var shouldBeCompact = Devices.Count > 8;
        if (UseCompactView != shouldBeCompact) UseCompactView = shouldBeCompact;
    }

    /// <summary>
    /// Starts the 1 s tick that repaints the server reconnect countdowns.
    /// The timer stops itself once no countdown is in the future.
    /// </summary>
    private void EnsureCountdownTimer()
    {
        if (_countdownTimer != null) return;
        _countdownTimer = new DispatcherTimer(
            TimeSpan.FromSeconds(1), DispatcherPriority.Background, OnCountdownTick);
        _countdownTimer.Start();
    }

    private void OnCountdownTick(object? sender, EventArgs e)
    {
        var anyUnexpired = false;
        foreach (var s in Servers)
        {
            if (s.ReconnectNextAttemptUtc == null) continue;
            s.NotifyCountdownTick();
            if (s.ReconnectNextAttemptUtc.Value > DateTime.UtcNow) anyUnexpired = true;
        }
        if (!anyUnexpired)
        {
            _countdownTimer?.Stop();
            _countdownTimer = null;
        }
    }

    // -------------------------------------------------------------------------
    // Group Devices into hub/port DeviceGroups for GroupedDevices.
    // Updates in place to preserve order and reduce UI flicker.
    // -------------------------------------------------------------------------

    /// <summary>
    /// Updates GroupedDevices to reflect the current Devices list, grouping by
    /// port-hub number. Avoids a full Clear+rebuild by updating in place:
    /// inserts new groups, removes gone ones, and updates items within them.
    /// Keeps the same ObservableCollection instance so XAML ItemsControl bindings
    /// update smoothly without clearing/rebinding.
    /// </summary>
    private void RegroupDevices()
    {
        // Step 1: compute the new grouping to a temporary structure so we can
        // compare against the current GroupedDevices.
        var byHub    = new Dictionary<int, List<DeviceModel>>();
        var ungrouped = new List<DeviceModel>();

        foreach (var d in Devices)
        {
            if (TryParsePortHub(d.Alias, out _, out var hub))
            {
                if (!byHub.TryGetValue(hub, out var list))
                {
                    list = new List<DeviceModel>();
                    byHub[hub] = list;
                }
                list.Add(d);
            }
            else
            {
                ungrouped.Add(d);
            }
        }

        foreach (var list in byHub.Values)
            list.Sort((a, b) =>
            {
                TryParsePortHub(a.Alias, out var pa, out _);
                TryParsePortHub(b.Alias, out var pb, out _);
                return pa.CompareTo(pb);
            });

        // Build the ordered list of (title, devices) in display order.
        var newGroups = new List<(string Title, int Hub, bool IsUngrouped, List<DeviceModel> Devices)>();
        foreach (var hubId in byHub.Keys.OrderBy(k => k))
            newGroups.Add(($"Hub {hubId}", hubId, false, byHub[hubId]));
        if (ungrouped.Count > 0)
            newGroups.Add(("Other", int.MaxValue, true, ungrouped));

        // Step 2: bring GroupedDevices in line with newGroups without clearing it.

        // Pass A: remove groups that no longer exist.
        for (int i = GroupedDevices.Count - 1; i >= 0; i--)
        {
            var exists = false;
            foreach (var g in newGroups)
                if (GroupedDevices[i].Title == g.Title) { exists = true; break; }
            if (!exists) GroupedDevices.RemoveAt(i);
        }

        // Pass B: for each new group in order, create or update in place.
        for (int i = 0; i < newGroups.Count; i++)
        {
            var (title, hub, isUngrouped, devs) = newGroups[i];

            DeviceGroup? existing = null;
            int existingIdx = -1;
            for (int j = 0; j < GroupedDevices.Count; j++)
            {
                if (GroupedDevices[j].Title == title)
                {
                    existing = GroupedDevices[j];
                    existingIdx = j;
                    break;
                }
            }

            if (existing == null)
            {
                // New group: insert at the correct position.
                var newGroup = isUngrouped ? DeviceGroup.Ungrouped() : new DeviceGroup(hub);
                foreach (var d in devs) newGroup.Devices.Add(d);
                if (i >= GroupedDevices.Count)
                    GroupedDevices.Add(newGroup);
                else
                    GroupedDevices.Insert(i, newGroup);
            }
            else
            {
                // Move existing group to correct position if needed.
                if (existingIdx != i)
                    GroupedDevices.Move(existingIdx, i);

                // Refresh the group's Devices collection in place
                {
                    // Remove devices no longer in this group, keep the rest
                    for (int k = existing.Devices.Count - 1; k >= 0; k--)
                        if (!devs.Contains(existing.Devices[k]))
                            existing.Devices.RemoveAt(k);
                    // Insert new ones and bring to the right position
                    for (int k = 0; k < devs.Count; k++)
                    {
                        if (k >= existing.Devices.Count || !ReferenceEquals(existing.Devices[k], devs[k]))
                        {
                            int oldIdx = existing.Devices.IndexOf(devs[k]);
                            if (oldIdx < 0) existing.Devices.Insert(k, devs[k]);
                            else if (oldIdx != k) existing.Devices.Move(oldIdx, k);
                        }
                    }
                }
            }
        }
    }

    private static bool TryParsePortHub(string? alias, out int port, out int hub)
    {
        hub  = 0;
        port = 0;
        if (string.IsNullOrWhiteSpace(alias)) return false;
        var dash = alias.IndexOf('-');
        if (dash <= 0 || dash >= alias.Length - 1) return false;
        var hubStr  = alias[..dash];
        var portStr = alias[(dash + 1)..];
        return int.TryParse(hubStr, out hub) && int.TryParse(portStr, out port);
    }

    [RelayCommand]
    private void ToggleCompactView()
    {
        _userPickedCompact = true;
        UseCompactView = !UseCompactView;
    }

    private async void OnReconnectTick(object? sender, EventArgs e)
    {
        if (_daemon.IsConnected) return;
        if (_daemon.UserExplicitStop) return;
        if (_daemon.SessionAway) return;
        try { await _daemon.StartAsync(); } catch { }
    }

    private async void OnDeviceRefreshTick(object? sender, EventArgs e)
    {
        if (!_daemon.IsConnected) return;
        if (SelectedServer == null) return;
        // RefreshDevicesAsync self-cancels via _deviceLoadCts, so skip on top of an
        // in-flight load to avoid cancelling ourselves mid-call.
        if (IsLoadingDevices) return;
        try { await RefreshDevicesAsync(); } catch { /* surfaced via HasDevicesError */ }
    }

    private async void OnServerRefreshTick(object? sender, EventArgs e)
    {
        if (!_daemon.IsConnected) return;
        try { await RefreshServersAsync(); } catch { }
    }

    private void OnDaemonStatusChanged(object? sender, EventArgs e)
    {
        // Marshal to UI thread; StatusChanged is raised from background reader thread.
        Dispatcher.UIThread.Post(() =>
        {
            StatusText = _daemon.DiagnosticStatus;
            OnPropertyChanged("IsDaemonDisconnected");
            // The daemon is gone; the engine-held label must not outlive it.
            if (!_daemon.IsConnected) EngineHeldBy = null;
        });
    }

    private void OnDaemonConnected(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(async () =>
        {
            StatusText = L.T("Main_ConnectedToDaemon");
            OnPropertyChanged("IsDaemonDisconnected");
            await ReplayLocalServersAsync();
            await RefreshServersAsync();
            await SeedAttachmentsAsync();
            await RefreshDevicesAsync();
            await RefreshEngineHolderAsync();
        });
    }

    /// <summary>
    /// Asks the daemon which engine holds the VHCI when this GUI's engine is
    /// dormant. Null clears the banner.
    /// </summary>
    private async Task RefreshEngineHolderAsync()
    {
        try
        {
            var holder = await _api.EngineHeldByAsync();
            EngineHeldBy = holder;
            if (holder != null) Logger.Log("engine is dormant: the VHCI is held by {0}", holder);
        }
        catch (Exception ex) { Logger.LogException("RefreshEngineHolder", ex); }
    }

    [RelayCommand]
    private async Task RefreshCurrentAsync()
    {
        await RefreshDevicesAsync();
    }

    public event EventHandler<string>? DiagnosticsRequested;

    [RelayCommand]
    private void ShowDiagnostics()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Status:           {_daemon.DiagnosticStatus}");
        sb.AppendLine($"Pipe name:        {_daemon.PipeName}");
        sb.AppendLine($"Daemon binary:    {(_daemon.LastSpawnPath.Length > 0 ? _daemon.LastSpawnPath : "(not spawned)")}");
        if (!string.IsNullOrEmpty(_daemon.LastSpawnError))
            sb.AppendLine($"Spawn error:      {_daemon.LastSpawnError}");
        sb.AppendLine($"Config file:      {_config.UserConfigPath}");
        sb.AppendLine($"System config:    {_config.SystemConfigPath}");
        sb.AppendLine($"Servers in config: {_config.Model.Servers.Count}");
        DiagnosticsRequested?.Invoke(this, sb.ToString());
    }

    [RelayCommand]
    private void ImportConfig()
    {
        ImportConfigRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? ImportConfigRequested;

    public async Task<int> ApplyImportFromFileAsync(string path, bool overwriteExisting = false)
    {
        var result = _config.ImportFromFile(path, overwriteExisting);
        if (result.TotalChanges == 0)
        {
            if (result.Skipped.Count > 0)
                Toast.ShowInfo(L.F("Toast_ImportSkipped", result.Skipped.Count));
            else
                Toast.ShowInfo(L.T("Toast_ImportNoServers"));
            return 0;
        }

        _config.Save();

        // Refresh the sidebar: keep the previously selected server if it still
        // exists, otherwise pick the first server. Must happen BEFORE the pipe
        // side so a mid-loop disconnect still shows the new server rows.
        var previous = SelectedServer?.Name;
        Servers.Clear();
        foreach (var s in _config.Model.Servers)
        {
            Servers.Add(new ServerListItem
            {
                Name = s.Name,
                HostPort = $"{s.Host}:{s.Port}",
                State = ServerConnectionState.Unknown,
            });
        }

        if (previous != null)
        {
            SelectedServer = FindServer(previous) ?? (Servers.Count > 0 ? Servers[0] : null);
        }
        else if (Servers.Count > 0)
        {
            SelectedServer = Servers[0];
        }

        OnPropertyChanged(nameof(IsEmpty));

        // Apply to the daemon if we're already connected. The daemon's AddServer
        // treats a duplicate name as a conflict, so updated entries go through
        // Remove then Add.
        if (_daemon.IsConnected)
        {
            int added = 0, daemonFailed = 0;
            foreach (var name in result.Added)
            {
                var srv = _config.Model.FindServer(name);
                if (srv == null) continue;
                try
                {
                    await _api.AddServerAsync(srv.Name, srv.Host, srv.Port,
                        srv.Pubkey,
                        string.IsNullOrWhiteSpace(srv.ClientKeyFile) ? null : srv.ClientKeyFile,
                        srv.AutoReconnect);
                    added++;
                }
                catch (Exception ex)
                {
                    Logger.LogException($"ImportConfig.add({name})", ex);
                    daemonFailed++;
                }
            }

            foreach (var name in result.Updated)
            {
                var srv = _config.Model.FindServer(name);
                if (srv == null) continue;
                try
                {
                    // Upsert: drop the old daemon entry, then Add under the new identity.
                    try { await _api.RemoveServerAsync(name); }
                    catch (DaemonException rex) when (rex.Code == "unknown_server") { }
                    await _api.AddServerAsync(srv.Name, srv.Host, srv.Port,
                        srv.Pubkey,
                        string.IsNullOrWhiteSpace(srv.ClientKeyFile) ? null : srv.ClientKeyFile,
                        srv.AutoReconnect);
                    added++;
                }
                catch (Exception ex)
                {
                    Logger.LogException($"ImportConfig.update({name})", ex);
                    daemonFailed++;
                }
            }

            try { await _api.SaveConfigAsync(); }
            catch (Exception ex) { Logger.LogException("ImportConfig.save", ex); }

            await RefreshServersAsync();

            var summary = new List<string>();
            if (result.Added.Count > 0) summary.Add(L.F("Import_Added", result.Added.Count));
            if (result.Updated.Count > 0) summary.Add(L.F("Import_Updated", result.Updated.Count));
            if (result.Skipped.Count > 0) summary.Add(L.F("Import_Skipped", result.Skipped.Count));
            if (result.ClientKeyFileImported) summary.Add(L.T("Import_IdentityAdopted"));
            var summaryText = L.T("Import_Prefix") + string.Join(", ", summary);

            if (daemonFailed > 0)
            {
                summaryText += L.F("Import_DaemonErrors", daemonFailed);
                Toast.ShowError(summaryText);
            }
            else
            {
                Toast.ShowSuccess(summaryText);
            }
        }
        else
        {
            // Offline — GUI config has been updated locally; daemon will
            // pick it up next time we connect via ReplayLocalServersAsync.
            var summary = new List<string>();
            if (result.Added.Count > 0) summary.Add(L.F("Import_Added", result.Added.Count));
            if (result.Updated.Count > 0) summary.Add(L.F("Import_Updated", result.Updated.Count));
            if (result.Skipped.Count > 0) summary.Add(L.F("Import_Skipped", result.Skipped.Count));
            Toast.ShowInfo(L.T("Import_Prefix") + string.Join(", ", summary) + L.T("Import_ConnectToApply"));
        }

        return result.Added.Count + result.Updated.Count;
    }

    [RelayCommand]
    public void OpenSettings()
    {
        SettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? SettingsRequested;

    /// <summary>
    /// Builds a copyable fennefen-cache-prime command for the given device card,
    /// using the currently-selected server as --server.
    /// </summary>
    public string FormatPrefillCacheCommand(DeviceModel? dev)
    {
        static string Quote(string s) => s.Contains(' ') ? '"' + s + '"' : s;
        if (dev is null) return "<no device>";
        var serverStr = SelectedServer?.HostPort;
        if (string.IsNullOrWhiteSpace(serverStr)) serverStr = "<SERVER:PORT>";

        var serverPub  = "<SERVER-PUBKEY>";
        var clientKey  = "<PATH-TO-YOUR-PRIVATE-KEY>";
        var serverName = SelectedServer?.Name;
        if (!string.IsNullOrEmpty(serverName))
        {
            var cfgSrv = _config.Model.FindServer(serverName);
            if (cfgSrv != null)
            {
                if (!string.IsNullOrWhiteSpace(cfgSrv.Pubkey))        serverPub = cfgSrv.Pubkey;
                if (!string.IsNullOrWhiteSpace(cfgSrv.ClientKeyFile)) clientKey = cfgSrv.ClientKeyFile;
            }
        }

        var busid = string.IsNullOrWhiteSpace(dev.Busid) ? "<BUSID>" : dev.Busid;

        var primePath = "fennefen-cache-prime.exe";
        try
        {
            var baseDir = AppContext.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDir))
            {
                var candidate = System.IO.Path.Combine(baseDir, "fennefen-cache-prime.exe");
                if (System.IO.File.Exists(candidate)) primePath = candidate;
            }
        }
        catch { }

        return $"{Quote(primePath)} --server {Quote(serverStr)} "
             + $"--server-pub {Quote(serverPub)} "
             + $"--client-key {Quote(clientKey)} "
             + $"--busid {Quote(busid)} "
             + $"--full-sweep --fresh";
    }

    /// <summary>
    /// Builds a SettingsViewModel that shares the same config and theme services.
    /// Called by MainWindow.cs when the user clicks the Settings gear.
    /// </summary>
    public SettingsViewModel CreateSettingsViewModel() =>
        new(_config, _theme, _daemon as DaemonClient);

    /// <summary>
    /// The daemon's gen-key for the server dialog's "Generate new key…": writes a
    /// new client key at path and returns its public key (base64).
    /// </summary>
    public Task<string> GenerateKeyAsync(string path) => _api is DaemonApi api
        ? api.GenerateKeyAsync(path)
        : throw new NotSupportedException("gen-key needs the daemon connection");

    // -------------------------------------------------------------------------
    // Device refresh
    // -------------------------------------------------------------------------

    /// <summary>
    /// Recovers the actual attachment state from the daemon after the GUI process
    /// restarts while the daemon kept running. Without this snapshot the
    /// AttachmentTracker starts empty and the next ListDevices push would flip
    /// every imported card to idle.
    /// </summary>
    private async Task SeedAttachmentsAsync()
    {
        try
        {
            var snapshot = await _api.ListAttachmentsAsync();
            _attached.Seed(snapshot ?? new List<DaemonAttachment>());
            Logger.Log("SeedAttachments: daemon holds {0} attachment(s)", _attached.Count);
        }
        catch (Exception ex)
        {
            Logger.LogException("SeedAttachments", ex);
        }
    }

    /// <summary>
    /// Loads devices for the currently selected server.
    /// Always uses named-server routing (ListDevices always passes server name).
    /// </summary>
    public async Task RefreshDevicesAsync()
    {
        // Cancel any prior in-flight load.
        var oldCts = _deviceLoadCts;
        _deviceLoadCts = new CancellationTokenSource();
        var ct = _deviceLoadCts.Token;
        oldCts?.Cancel();
        oldCts?.Dispose();

        var serverName = SelectedServer?.Name;
        if (!_daemon.IsConnected || string.IsNullOrEmpty(serverName))
        {
            // Nothing to show yet; clear the list and the last-success cache
            // so a fresh connection doesn't treat empty as "previously loaded".
            Devices.Clear();
            _lastSuccessServer = null;
            OnPropertyChanged(nameof(SelectedIsEmpty));
            return;
        }

        // Only show the full-page loading placeholder when there are no cached
        // devices. This keeps cached cards visible during background refreshes.
        // The prior error is no longer truthful once a new attempt starts.
        if (Devices.Count == 0)
            IsLoadingDevices = true;
        HasDevicesError = false;

        try
        {
            // A server that is not connected gets a reconnect attempt first;
            // a failure shows in the devices outcome below.
            if ((SelectedServer?.State ?? ServerConnectionState.Unknown)
                != ServerConnectionState.Connected)
            {
                try { await _api.ReconnectServerAsync(serverName!, force: false, ct: ct); }
                catch { /* reported via the devices outcome below */ }
            }
            await RefreshAutostartCacheAsync();
            var devices = await _api.ListDevicesAsync(serverName, ct);
            if (ct.IsCancellationRequested) return;

            // Stamp server name on each model so attach/detach callbacks can route correctly
            foreach (var d in devices) d.ServerName = serverName;
            var s = FindServer(serverName!);
            if (s != null && s.State != ServerConnectionState.Connected)
            {
                s.State = ServerConnectionState.Connected;
                s.LastError = "";
                s.ReconnectAttempts = 0;
            }

            // An alias change on a cached card moves it to another hub group.
            bool aliasChanged = false;

            // No Devices.Clear() in this success path. Mutate the existing
            // collection so cached cards stay visible if a future refresh fails.
            var freshByBusid = new Dictionary<string, DeviceModel>(devices.Count);
            foreach (var d in devices) freshByBusid[d.Busid] = d;

            for (int i = Devices.Count - 1; i >= 0; i--)
            {
                var card = Devices[i];
                if (freshByBusid.TryGetValue(card.Busid, out var fresh))
                {
                    if (!string.Equals(card.Alias, fresh.Alias, StringComparison.Ordinal))
                        aliasChanged = true;
                    UpdateDeviceInPlace(card, fresh);
                    card.Attached = _attached.IsHeld(card.ServerName, card.Busid);
                    freshByBusid.Remove(card.Busid);
                }
                else
                {
                    Devices.RemoveAt(i);
                }
            }

            foreach (var d in devices)
            {
                if (!freshByBusid.ContainsKey(d.Busid)) continue;
                d.AttachCallback = DoAttachAsync;
                d.DetachCallback = DoDetachAsync;
                d.IsShownCallback = (card) => Devices.Contains(card);
                d.HoldReleasedCallback = OnCardReleasedHold;
                d.AutoAttachToggleCallback = DoAutoAttachToggleAsync;
                d.PowerResetCallback = DoPowerResetAsync;
                d.HandoverRequestCallback = DoHandoverRequestAsync;
                if (d.HandoverSupported) _handoverServers.Add(d.ServerName);
                d.HandoverSupported = d.HandoverSupported || _handoverServers.Contains(d.ServerName);
                if (_attached.IsHeld(d.ServerName, d.Busid)) d.Attached = true;
                d.SetAutoAttachSilent(_autostartBusids.Contains(d.Busid));
                Devices.Add(d);
            }

            if (aliasChanged) RegroupDevices();

            // _lastSuccessServer is read by the error handler below to decide
            // whether to keep cached devices or escalate to the fatal error.
            _lastSuccessServer = serverName;
            s = FindServer(serverName);
            if (s != null) s.LastEventUtc = DateTime.UtcNow;
            OnPropertyChanged(nameof(SelectedIsEmpty));
            OnPropertyChanged(nameof(HasDevices));
        }
        catch (OperationCanceledException) { /* superseded */ }
        catch (Exception ex)
        {
            // If the previous successful load was for a different server, this is
            // a genuine first-load failure — clear so the fatal state shows.
            // Same-server failures keep the cached devices.
            if (_lastSuccessServer != null && _lastSuccessServer != serverName)
            {
                Devices.Clear();
                _lastSuccessServer = null;
            }
            HasDevicesError = true;
            DevicesErrorText = FriendlyErrors.Map(ex, "Couldn't load devices");
        }
        finally
        {
            IsLoadingDevices = false;
        }
    }

    private void UpdateDeviceInPlace(DeviceModel c, DeviceModel fresh)
    {
        c.Vid = fresh.Vid;
        c.Pid = fresh.Pid;
        c.Serial = fresh.Serial;
        c.Manufacturer = fresh.Manufacturer;
        c.Product = fresh.Product;
        c.Alias = fresh.Alias;
        c.Tags = fresh.Tags;
        c.ServerName = fresh.ServerName;
        c.InUseRemotely = fresh.InUseRemotely;
        c.HolderName = fresh.HolderName;
    }

    private async Task RefreshAutostartCacheAsync()
    {
        try
        {
            var busids = await _autostart.ListAsync(_daemon.IsServiceMode);
            _autostartBusids.Clear();
            foreach (var b in busids) _autostartBusids.Add(b);
        }
        catch
        {
            // Non-fatal — autostart cache simply empty; devices default to OFF.
        }
    }

    /// <summary>
    /// Card toggle handler: adds or removes the busid from the autostart
    /// config, updates the local cache and asks a connected daemon to reload
    /// its autostart list. On error the toggle is restored.
    /// </summary>
    private async Task DoAutoAttachToggleAsync(DeviceModel d, bool add)
    {
        try
        {
            var useService = _daemon.IsServiceMode;
            if (add)
                await _autostart.AddAsync(d.Busid, useService);
            else
                await _autostart.RemoveAsync(d.Busid, useService);

            // Update local cache immediately (so next refresh shows correct state)
            if (add) _autostartBusids.Add(d.Busid);
            else _autostartBusids.Remove(d.Busid);

            if (_daemon.IsConnected)
            {
                try { await _api.ReloadAutostartAsync(); }
                catch (Exception rex)
                {
                    Logger.Log("DoAutoAttachToggleAsync: autostart-reload not applied ({0}); takes effect on next engine start", rex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            // Restore the toggle to its pre-call state.
            d.SetAutoAttachSilent(!add);
            Toast.ShowError(L.F("Toast_AutoAttachFailed", ex.Message));
        }
    }

    /// <summary>
    /// Async attach callback injected into each DeviceModel.
    /// The real outcome arrives as an attach_state event.
    /// </summary>
    private async Task DoAttachAsync(DeviceModel d)
    {
        var serverName = string.IsNullOrEmpty(d.ServerName)
            ? SelectedServer?.Name
            : d.ServerName;
        Logger.Log("DoAttachAsync: enter busid={0} server={1}", d.Busid, serverName ?? "(null)");
        try
        {
            Toast.ShowInfo(L.F("Toast_Attaching", d.Busid));
            // Fire-and-forget: the daemon answers right away, the real outcome
            // arrives as an attach_state push (ready/error/rejected/detaching).
            var opId = await _api.AttachAsync(serverName, d.Busid);
            d.BindBusyOp(opId);
            Logger.Log("DoAttachAsync: request accepted busid={0} (real outcome via attach_state events)", d.Busid);
        }
        catch (Exception ex)
        {
            Logger.LogException("DoAttachAsync", ex);
            Toast.ShowError(FriendlyErrors.Map(ex, L.F("Toast_AttachFailed", d.Busid)));
        }
    }

    /// <summary>Whether the user manually detached this busid on the server at or
    /// after the given instant.</summary>
    private bool UserDetachedSince(string? server, string busid, DateTime since) =>
        _userDetachedAt.TryGetValue((server ?? "", busid), out var at) && at >= since;


    /// <summary>
    /// Async detach callback injected into each attached DeviceModel.
    /// </summary>
    private async Task DoDetachAsync(DeviceModel d)
    {
        try
        {
            var serverName = string.IsNullOrEmpty(d.ServerName)
                ? SelectedServer?.Name
                : d.ServerName;
            Logger.Log("DoDetachAsync: enter busid={0} server={1}", d.Busid, serverName ?? "(default)");
            // A scheduled auto-reattach must not bring the board back.
            _userDetachedAt[((serverName ?? ""), d.Busid)] = DateTime.UtcNow;
            Toast.ShowInfo(L.F("Toast_Detaching", d.Busid));
            // Fire-and-forget: the attach_state push reports the outcome.
            var opId = await _api.DetachAsync(serverName, d.Busid);
            d.BindBusyOp(opId);
            Toast.ShowDetached(L.F("Toast_Detached", d.Busid));
        }
        catch (Exception ex) { Logger.LogException("DoDetachAsync", ex); Toast.ShowError(FriendlyErrors.Map(ex, L.F("Toast_DetachFailed", d.Busid))); }
    }

    /// <summary>
    /// Card hold released without a daemon event: drop the stale Attached
    /// tracker entry so the next ListDevices push keeps the card released.
    /// </summary>
    private void OnCardReleasedHold(DeviceModel d)
    {
        var serverName = string.IsNullOrEmpty(d.ServerName) ? SelectedServer?.Name : d.ServerName;
        Logger.Log("card released hold without a daemon event: busid={0} server={1} — clearing the tracker so the next refresh agrees",
            d.Busid, serverName ?? "(default)");
        _attached.MarkReleased(serverName, d.Busid);
    }

    /// <summary>
    /// Context-menu Power Reset handler: calls the daemon's power-reset RPC.
    /// Surfaces an info toast first, then a success/failure result toast.
    /// </summary>
    private async Task DoPowerResetAsync(DeviceModel d)
    {
        try
        {
            var serverName = string.IsNullOrEmpty(d.ServerName)
                ? SelectedServer?.Name
                : d.ServerName;
            Logger.Log("DoPowerResetAsync: enter busid={0} server={1}", d.Busid, serverName ?? "(default)");
            Toast.ShowInfo(L.F("Toast_Resetting", d.Busid));
            await _api.PowerResetAsync(serverName, d.Busid);
            Toast.ShowSuccess(L.F("Toast_ResetOk", d.Busid));
        }
        catch (Exception ex)
        {
            Logger.LogException("DoPowerResetAsync", ex);
            Toast.ShowError(FriendlyErrors.Map(ex, L.F("Toast_ResetFailed", d.Busid)));
        }
    }

    /// <summary>
    /// Context-menu "Request remote access": asks the board's current holder
    /// to hand the device over.
    /// </summary>
    private async Task DoHandoverRequestAsync(DeviceModel d)
    {
        try
        {
            var serverName = string.IsNullOrEmpty(d.ServerName)
                ? SelectedServer?.Name
                : d.ServerName;
            var name = d.DisplayName;
            // Per-busid cooldown: one RPC per cooldown window. Main-thread only.
            var cdKey = (serverName ?? string.Empty) + "|" + d.Busid;
            var nowCd = DateTime.UtcNow;
            if (_handoverCooldownUntil.TryGetValue(cdKey, out var coolUntil) && nowCd < coolUntil)
            {
                Logger.Log("DoHandoverRequestAsync: suppressed (cooldown) busid={0} server={1}", d.Busid, serverName ?? "(default)");
                return;
            }
            _handoverCooldownUntil[cdKey] = nowCd + HandoverCooldown;
            Logger.Log("DoHandoverRequestAsync: enter busid={0} server={1}", d.Busid, serverName ?? "(default)");
            await _api.HandoverRequestAsync(serverName, d.Busid);
            Toast.ShowInfo(L.F("Handover_Requested", name));
        }
        catch (Exception ex)
        {
            Logger.LogException("DoHandoverRequestAsync", ex);
            Toast.ShowError(FriendlyErrors.Map(ex, L.F("Handover_RequestFailed", d.DisplayName)));
        }
    }

    private DeviceModel? FindDevice(string busid, string? server = null)
    {
        foreach (var d in Devices)
            if (d.Busid == busid && (string.IsNullOrEmpty(server) || string.IsNullOrEmpty(d.ServerName) || d.ServerName == server))
                return d;
        return null;
    }

    /// <summary>
    /// Session-away handler: when this process hosts the engine, waits a short
    /// grace, confirms the session is really away, clears the tracked holds
    /// and stops the in-proc engine.
    /// </summary>
    public async Task StopEngineOnSessionAwayAsync()
    {
        // Only a window that hosts the engine has anything to stop.
        if (!EngineHost.HostedThisProcess) return;

        if (_daemon.SessionAway) return;

        // Cancel before arming so a re-delivered away notification does not
        // start a second countdown.
        _sessionAwayGrace?.Cancel();
        var grace = _sessionAwayGrace = new CancellationTokenSource();

        Logger.Log("session away: notification received — confirming in {0} ms", GraceMs);
        try
        {
            await Task.Delay(GraceMs, grace.Token);
        }
        catch (TaskCanceledException)
        {
            // The session came back within the grace: keep the engine running.
            Logger.Log("session away: the session came back within the grace — engine kept running");
            return;
        }

        if (!ReferenceEquals(grace, _sessionAwayGrace)) return;
        _sessionAwayGrace = null;

        if (Fennefen.Gui.Services.SessionLockMonitor.IsSessionLive())
        {
            Logger.Log("session away: notification arrived but the session is still connected after the grace — ignoring (transient)");
            return;
        }
        if (_daemon.SessionAway) return;

        _daemon.SessionAway = true;

        var cleared = _attached.Count;
        _attached.Clear();
        foreach (var card in Devices)
        {
            if (card.Attached)
            {
                card.Attached = false;
                card.ClearBusy();
            }
        }
        Logger.Log("session away: stopping the in-proc engine (released {0} tracked hold(s); the VHCI lock is handed over)", cleared);

        try
        {
            if (!await Task.Run(() => EngineHost.StopAndWait(20000)))
            {
                Logger.Log("session away: engine did not confirm the stop in 20 s — it keeps winding down on its own; state was already cleared above");
            }
        }
        catch (Exception ex) { Logger.Log("session away: engine stop failed: {0}", ex.Message); }
    }

    /// <summary>
    /// Session-back handler: the session became the live interactive seat
    /// again. Counterpart of <c>StopEngineOnSessionAwayAsync</c>: the in-proc
    /// engine is (re)started and the daemon client reconnects.
    /// </summary>
    public async Task StartEngineOnSessionBackAsync()
    {
        if (!EngineHost.HostedThisProcess) return;

        // A session-back notification cancels an unconfirmed away countdown.
        // An away that never confirmed leaves the engine running: nothing to
        // restart.
        if (_sessionAwayGrace is not null)
        {
            _sessionAwayGrace.Cancel();
            _sessionAwayGrace = null;
        }
        if (!_daemon.SessionAway) return;

        // Only start the engine if the session really is live.
        if (!Fennefen.Gui.Services.SessionLockMonitor.IsSessionLive())
        {
            Logger.Log("session back: notification arrived but the session is still disconnected — ignoring; the next connect event restarts the engine");
            return;
        }

        _daemon.SessionAway = false;

        Logger.Log("session back: starting the in-proc engine again");
        bool wasRunning = EngineHost.IsRunning();
        if (!wasRunning && !EngineHost.TryStart(out var err))
        {
            Logger.Log("session back: engine start failed ({0}) — leaving it to the reconnect tick", err ?? "no detail");
        }

        // Reconnect immediately rather than waiting for the reconnect tick.
        try { await _daemon.StartAsync(); } catch { }

        // The engine was still running: re-seed the hold state from it.
        if (wasRunning && _daemon.IsConnected)
        {
            Logger.Log("session back: engine was still up — re-seeding hold state");
            try
            {
                await SeedAttachmentsAsync();
                await RefreshDevicesAsync();
            }
            catch (Exception ex) { Logger.LogException("session back reseed", ex); }
        }
    }

    /// <summary>
    /// Session-lock handler: when detach-on-lock is enabled and this process
    /// hosts the engine, records every attached card for re-attach on unlock
    /// and detaches them.
    /// </summary>
    public async Task DetachAllOnLockAsync()
    {
        if (!_config.Model.DetachOnLock) return;

        if (!EngineHost.HostedThisProcess) return;

        // Collect device references first.
        var imported = new List<DeviceModel>();
        foreach (var card in Devices)
            if (card.Attached) imported.Add(card);

        // A fresh lock supersedes any reattach still waiting for a previous
        // unlock.
        _reattachOnUnlock?.Cancel();

        // Mark every board this GUI is about to detach.
        foreach (var card in imported)
            _detachedOnLock.Add((card.ServerName ?? "", card.Busid));

        if (imported.Count == 0) return;

        Logger.Log("session lock: detaching {0} imported device(s)", imported.Count);

        // Send every detach RPC up front, then await the results.
        var pending = new List<(DeviceModel Card, Task<long> Task)>();
        foreach (var card in imported)
        {
            try
            {
                var server = string.IsNullOrEmpty(card.ServerName) ? SelectedServer?.Name : card.ServerName;
                pending.Add((card, _api.DetachAsync(server, card.Busid)));
            }
            catch (Exception ex)
            {
                Logger.LogException("session lock: detach " + card.Busid, ex);
            }
        }

        foreach (var (card, task) in pending)
        {
            try { card.BindBusyOp(await task); }
            catch (Exception ex) { Logger.LogException("session lock: detach " + card.Busid, ex); }
        }
    }

    /// <summary>
    /// Session-unlock handler: re-attaches the devices detached on lock, in
    /// parallel, each once it has come free.
    /// </summary>
    public async Task ReattachOnUnlockAsync()
    {
        if (!_config.Model.DetachOnLock)
        {
            _detachedOnLock.Clear();
            return;
        }

        if (!EngineHost.HostedThisProcess) return;
        if (_detachedOnLock.Count == 0) return;

        var entries = new List<(string server, string busid)>(_detachedOnLock);
        _detachedOnLock.Clear();

        _reattachOnUnlock?.Cancel();
        var cts = _reattachOnUnlock = new CancellationTokenSource();

        Logger.Log("session unlock: re-attaching {0} device(s) detached on lock", entries.Count);

        // Failures are isolated per busid.
        var tasks = new List<Task>();
        foreach (var (server, busid) in entries)
            tasks.Add(ReattachOneAsync(server, busid, cts.Token));

        await Task.WhenAll(tasks);
        if (ReferenceEquals(cts, _reattachOnUnlock)) _reattachOnUnlock = null;
    }

    private async Task ReattachOneAsync(string server, string busid, CancellationToken ct)
    {
        // Wait until the card is listed and free, or already attached.
        var deadline = DateTime.UtcNow.AddMilliseconds(SettleMaxMs);
        DeviceModel? card;
        while (true)
        {
            card = FindDevice(busid, server);
            if (card != null && card.Attached && !card.IsBusy)
            {
                Logger.Log("session unlock: {0} is already attached", busid);
                return;
            }
            if (card != null && !card.Attached && !card.IsBusy && !card.InUseRemotely) break;
            if (DateTime.UtcNow >= deadline)
            {
                Logger.Log("session unlock: {0} did not come free in {1} ms ({2}) — left as is",
                    busid, SettleMaxMs,
                    card == null ? "not listed"
                        : card.InUseRemotely ? "in use elsewhere" : "busy");
                return;
            }
            try { await Task.Delay(SettlePollMs, ct); }
            catch (TaskCanceledException)
            {
                // Cancelled by a fresh lock: keep the marker for the next unlock.
                _detachedOnLock.Add((server, busid));
                return;
            }
        }

        try
        {
            var serverName = string.IsNullOrEmpty(server) ? SelectedServer?.Name : server;
            // Reattach result toasts come from the attach_state handler only.
            card!.BindBusyOp(await _api.AttachAsync(serverName, busid));
        }
        catch (Exception ex) { Logger.LogException(string.Concat("session unlock: attach ", busid), ex); }
    }

    /// <summary>The stall clears only for the exact busid AND server whose stall
    /// line this window set, and only while that line is still current.</summary>
    private void ClearStallStatus(string? server, string busid)
    {
        if (!string.Equals(_stallStatusBusid, busid, StringComparison.OrdinalIgnoreCase)) return;
        if (!string.Equals(_stallStatusServer, server, StringComparison.OrdinalIgnoreCase)) return;
        if (StatusText == _stallStatusText)
            StatusText = L.T("Main_ConnectedToDaemon");
        _stallStatusBusid = null;
        _stallStatusServer = null;
        _stallStatusText = null;
    }

    private static int TryInt(System.Text.Json.JsonElement ev, string name, int def = 0)
    {
        if (ev.TryGetProperty(name, out var el) && el.ValueKind == System.Text.Json.JsonValueKind.Number)
            if (el.TryGetInt32(out var v)) return v;
        return def;
    }

    private async Task ConsumeEventsAsync()
    {
        await foreach (var ev in _daemon.Events.ReadAllAsync())
        {
            try
            {
                HandleEvent(ev);
            }
            catch (Exception ex)
            {
                Logger.LogException("HandleEvent dispatch", ex);
            }
        }
    }

    // Every model mutation of the event handler runs on the UI dispatcher,
    // behind this wrapper so a throw leaves a log line.
    private static Action Guarded(Action body, string what) => () =>
    {
        try { body(); }
        catch (Exception ex) { Logger.LogException(what, ex); }
    };

    private void HandleEvent(DaemonEvent ev)
    {
        Dispatcher.UIThread.Post(Guarded(() =>
        {
            var p = ev.Payload;
            switch (ev.Name)
            {
                case "server_connected":
                case "server_disconnected":
                case "server_reconnecting":
                {
                    var server = p.TryGetProperty("server", out var sEl) ? sEl.GetString() : null;
                    if (string.IsNullOrEmpty(server)) break;

                    var item = FindServer(server);
                    if (item == null)
                    {
                        item = new ServerListItem { Name = server };
                        Servers.Add(item);
                        OnPropertyChanged(nameof(IsEmpty));
                        if (SelectedServer == null) SelectedServer = item;
                    }
                    item.LastEventUtc = DateTime.UtcNow;

                    var newState = ev.Name switch
                    {
                        "server_connected"    => ServerConnectionState.Connected,
                        "server_disconnected" => ServerConnectionState.Disconnected,
                        "server_reconnecting" => ServerConnectionState.Reconnecting,
                        _                     => ServerConnectionState.Unknown,
                    };
                    // Toast only on genuine transitions off Unknown.
                    var prev = item.State;
                    if (prev != ServerConnectionState.Unknown && prev != newState)
                    {
                        switch (newState)
                        {
                            case ServerConnectionState.Disconnected:
                            case ServerConnectionState.Reconnecting:
                                Toast.ShowInfo(L.F("Toast_ConnLost", server));
                                break;
                            case ServerConnectionState.Connected:
                                Toast.ShowSuccess(L.F("Toast_Reconnected", server));
                                break;
                            case ServerConnectionState.Failed:
                                var err = p.TryGetProperty("last_error", out var errEl) ? errEl.GetString() : null;
                                Toast.ShowError(string.IsNullOrEmpty(err)
                                    ? L.F("Toast_ConnFailed", server)
                                    : L.F("Toast_ConnFailedDetail", server, err));
                                break;
                        }
                    }
                    item.State = newState;

                    // Mirror daemon's last_error / attempt counters (if present).
                    if (p.TryGetProperty("last_error", out var lastErrEl)
                        && lastErrEl.ValueKind == System.Text.Json.JsonValueKind.String)
                    {
                        item.LastError = lastErrEl.GetString() ?? "";
                    }
                    else if (ev.Name == "server_connected")
                    {
                        item.LastError = "";
                    }
                    if (p.TryGetProperty("attempt", out var attEl)
                        && attEl.ValueKind == System.Text.Json.JsonValueKind.Number)
                    {
                        item.ReconnectAttempts = attEl.GetInt32();
                    }
                    else if (ev.Name == "server_connected")
                    {
                        item.ReconnectAttempts = 0;
                    }
                    item.ReconnectNextAttemptUtc = null;

                    // Selected server just (re)connected — refresh its devices.
                    if (SelectedServer?.Name == server && ev.Name == "server_connected")
                    {
                        _ = RefreshDevicesAsync();
                    }
                    break;
                }
                case "server_reconnect_waiting":
                {
                    // Reconnect progress (no toast): stamps the next attempt's
                    // instant so the row can count down the wait.
                    var server = p.TryGetProperty("server", out var sEl) ? sEl.GetString() : null;
                    if (string.IsNullOrEmpty(server)) break;
                    var item = FindServer(server);
                    if (item == null) break;
                    int delayMs = p.TryGetProperty("delay_ms", out var dEl)
                        && dEl.ValueKind == System.Text.Json.JsonValueKind.Number ? dEl.GetInt32() : 0;
                    if (delayMs <= 0) break;
                    if (p.TryGetProperty("attempt", out var aEl)
                        && aEl.ValueKind == System.Text.Json.JsonValueKind.Number)
                        item.ReconnectAttempts = aEl.GetInt32();
                    item.ReconnectNextAttemptUtc = DateTime.UtcNow.AddMilliseconds(delayMs);
                    EnsureCountdownTimer();
                    break;
                }
                case "server_features_changed":
                {
                    // The server's features changed; the toast says whether a
                    // reconnect follows.
                    var server = p.TryGetProperty("server", out var sEl) ? sEl.GetString() : null;
                    if (string.IsNullOrEmpty(server)) break;
                    bool reconnecting = p.TryGetProperty("reconnecting", out var rEl)
                        && rEl.ValueKind == System.Text.Json.JsonValueKind.Number
                        && rEl.GetInt32() != 0;
                    Toast.ShowInfo(L.F(reconnecting
                        ? "Toast_ServerFeaturesReconnecting"
                        : "Toast_ServerFeaturesDeferred", server));
                    break;
                }
                case "attach_state":
                    OnAttachState(p);
                    break;
                case "device_removed":
                {
                    var busid = p.TryGetProperty("busid", out var bEl) ? bEl.GetString() : null;
                    if (string.IsNullOrEmpty(busid)) break;
                    var server = p.TryGetProperty("server", out var sEl) ? sEl.GetString() : null;
                    if (string.IsNullOrEmpty(server)) server = SelectedServer?.Name;

                    var card = FindDevice(busid, server);
                    if (card != null)
                    {
                        card.Attached = false;
                        _attached.MarkReleased(server, busid);
                    }

                    Logger.Log("device_removed: server={0} busid={1}", server ?? "(unknown)", busid);
                    Toast.ShowInfo(L.F("Toast_DeviceDisappeared", busid));
                    _ = RefreshDevicesAsync();
                    break;
                }
                case "device_alias_changed":
                {
                    var busid = p.TryGetProperty("busid", out var bEl) ? bEl.GetString() : null;
                    if (string.IsNullOrEmpty(busid)) break;
                    var alias = p.TryGetProperty("alias", out var aEl) ? aEl.GetString() ?? "" : "";
                    var tags  = p.TryGetProperty("tags",  out var tEl) ? tEl.GetString() ?? "" : "";
                    var name  = p.TryGetProperty("name",  out var nEl) ? nEl.GetString() ?? "" : "";

                    var card = FindDevice(busid);
                    if (card == null) break;
                    bool aliasChanged = !string.Equals(card.Alias, alias, StringComparison.Ordinal);
                    card.Alias = alias;
                    card.Tags  = tags;
                    card.Name  = name;
                    if (!aliasChanged) break;

                    // Alias really changed — re-bucket the card by port-hub.
                    RegroupDevices();
                    break;
                }
                case "device_state_changed":
                    OnDeviceStateChanged(p);
                    break;
                case "engine_yielded":
                    OnEngineYielded(p);
                    break;
                case "engine_resumed":
                    OnEngineResumed(p);
                    break;
                case "handover_prompt":
                    OnHandoverPrompt(p);
                    break;
                case "handover_result":
                    OnHandoverResult(p);
                    break;
                case "device_added":
                {
                    var busid = p.TryGetProperty("busid", out var bEl) ? bEl.GetString() : null;
                    if (string.IsNullOrEmpty(busid)) break;
                    var server = p.TryGetProperty("server", out var sEl) ? sEl.GetString() : null;
                    if (TryInt(p, "handover", 0) != 0 && !string.IsNullOrEmpty(server))
                        _handoverServers.Add(server);

                    // A busid in the autostart config is attached automatically
                    // after the refresh; other devices wait for the user.
                    bool autoReattach = _autostartBusids.Contains(busid);
                    Logger.Log("device_added: server={0} busid={1} isAutostart={2} → autoReattach={3}",
                        server ?? "(unknown)", busid, _autostartBusids.Contains(busid), autoReattach);
                    var targetServer = server ?? SelectedServer?.Name;
                    _ = HandleDeviceAddedAsync();

                    async Task HandleDeviceAddedAsync()
                    {
                        await RefreshDevicesAsync();
                        if (!autoReattach) return;
                        try
                        {
                            await _api.AttachAsync(targetServer, busid);
                            Toast.ShowSuccess(L.F("Toast_ReattachedAuto", busid));
                        }
                        catch (Exception rex) { Logger.LogException("auto-reattach after device_added", rex); }
                    }
                    break;
                }
                case "replay_suspended":
                {
                    string? busid = p.TryGetProperty("server_busid", out var bEl) ? bEl.GetString() : null;
                    int attempts = p.TryGetProperty("attempts", out var aEl)
                        && aEl.ValueKind == System.Text.Json.JsonValueKind.Number
                        ? aEl.GetInt32() : 0;
                    if (string.IsNullOrEmpty(busid)) break;
                    string? server = p.TryGetProperty("server", out var sEl) ? sEl.GetString() : null;
                    if (string.IsNullOrEmpty(server)) server = SelectedServer?.Name;
                    var card = FindDevice(busid, server);
                    if (card != null) card.Attached = false;
                    _attached.MarkReleased(server, busid);     // drop the cached Attached entry
                    StatusText = L.F("Status_ReplaySuspended", busid, attempts);
                    break;
                }

                case "device_stalled":
                {
                    string? busid = p.TryGetProperty("server_busid", out var bEl) ? bEl.GetString() : null;
                    int errors = p.TryGetProperty("consecutive_errors", out var eEl)
                        && eEl.ValueKind == System.Text.Json.JsonValueKind.Number
                        ? eEl.GetInt32() : 0;
                    if (string.IsNullOrEmpty(busid)) break;
                    string? server = p.TryGetProperty("server", out var sEl) ? sEl.GetString() : null;
                    if (errors >= 10)
                    {
                        StatusText = L.F("Status_StalledLong", busid, errors);
                        Toast.ShowError(L.F("Toast_Frozen", busid));
                    }
                    else
                    {
                        StatusText = L.F("Status_StalledShort", busid, errors);
                        Toast.ShowInfo(L.F("Toast_StalledShort", busid));
                    }
                    // Recovery clears only our stall line, and only on the
                    // server that reported it.
                    _stallStatusBusid = busid;
                    _stallStatusServer = string.IsNullOrEmpty(server) ? SelectedServer?.Name : server;
                    _stallStatusText = StatusText;
                    break;
                }

                case "device_recovered":
                {
                    var busid = p.TryGetProperty("server_busid", out var bEl) ? bEl.GetString() : null;
                    var server = p.TryGetProperty("server", out var sEl) ? sEl.GetString() : null;
                    if (!string.IsNullOrEmpty(busid))
                    {
                        var before = StatusText;
                        ClearStallStatus(string.IsNullOrEmpty(server) ? SelectedServer?.Name : server, busid);
                        // Only our own stall line gives way; ClearStallStatus changed it.
                        if (StatusText != before)
                            StatusText = L.F("Status_RespondingAgain", busid);
                        Toast.ShowSuccess(L.F("Toast_Recovered", busid));
                    }
                    break;
                }
            }

            // Stamp the selected server's last activity on device events.
            switch (ev.Name)
            {
                case "device_added":
                case "attach_state":
                case "device_removed":
                case "device_stalled":
                case "device_state_changed":
                case "device_alias_changed":
                case "device_recovered":
                case "replay_suspended":
                    if (SelectedServer != null) SelectedServer.LastEventUtc = DateTime.UtcNow;
                    break;
            }
        }, "HandleEvent(" + ev.Name + ")"));
    }

    private void OnEngineYielded(System.Text.Json.JsonElement p)
    {
        var reason = p.TryGetProperty("reason", out var rEl) ? rEl.GetString() : null;
        var cleared = _attached.Count;
        _attached.Clear();
        foreach (var card in Devices)
        {
            if (card.Attached)
            {
                card.Attached = false;
                card.ClearBusy();
            }
        }
        Logger.Log("engine_yielded ({0}): released {1} tracked hold(s)", reason ?? "?", cleared);
    }

    private void OnEngineResumed(System.Text.Json.JsonElement p)
    {
        if (TryInt(p, "ok", 0) != 1)
        {
            var heldBy = p.TryGetProperty("held_by", out var hEl) ? hEl.GetString() : null;
            Logger.Log("engine_resumed: still held by {0}", heldBy ?? "another engine");
            EngineHeldBy = string.IsNullOrEmpty(heldBy) ? "?" : heldBy;
            return;
        }
        EngineHeldBy = null;
        Logger.Log("engine_resumed: re-seeding hold state from the daemon");
        _ = ReseedAfterResumeAsync();
    }

    private async Task ReseedAfterResumeAsync()
    {
        try
        {
            await SeedAttachmentsAsync();
            await RefreshDevicesAsync();
        }
        catch (Exception ex) { Logger.LogException("ReseedAfterResume", ex); }
    }

    private void OnAttachState(System.Text.Json.JsonElement p)
    {
        var busid = p.TryGetProperty("server_busid", out var bEl) ? bEl.GetString() : null;
        var state = p.TryGetProperty("state", out var stEl) ? stEl.GetString() : null;
        if (string.IsNullOrEmpty(busid) || string.IsNullOrEmpty(state)) return;
        var reason = p.TryGetProperty("reason", out var rEl) ? rEl.GetString() : null;
        var server = p.TryGetProperty("server", out var sEl) ? sEl.GetString() : null;
        if (string.IsNullOrEmpty(server)) server = SelectedServer?.Name;
        long opId = p.TryGetProperty("op_id", out var oEl)
            && oEl.ValueKind == System.Text.Json.JsonValueKind.Number ? oEl.GetInt64() : 0;
        Logger.Log("attach_state busid={0} server={1} state={2}{3}{4}",
            busid, server ?? "", state,
            reason != null ? " reason=" + reason : "",
            opId != 0 ? " op=" + opId.ToString() : "");

        var card = FindDevice(busid, server);
        switch (state)
        {
            case "ready":
                ClearStallStatus(server, busid);
                _attached.MarkHeld(server, busid);
                if (card != null)
                {
                    card.Attached = true;
                    card.NoteReady();
                    card.ClearBusyForOp(opId);
                }
                Toast.ShowSuccess(L.F("Toast_AttachedN", busid));
                break;
            case "detached":
                ClearStallStatus(server, busid);
                _attached.MarkReleased(server, busid);
                if (card != null)
                {
                    card.Attached = false;
                    card.InUseRemotely = false;
                    card.ClearBusyForOp(opId);
                }
                if (reason == "driver_closed")
                {
                    // The driver closed the session: re-attach after a short
                    // pause unless the user has detached in the meantime.
                    Toast.ShowInfo(L.F("Toast_DisconnectedReattach", busid));
                    var retryBusid = busid;
                    var retryServer = server;
                    var retryScheduled = DateTime.UtcNow;
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(2200);
                        if (UserDetachedSince(retryServer, retryBusid, retryScheduled))
                        {
                            Logger.Log("auto-reattach after driver_closed skipped: busid={0} detached by the user", retryBusid);
                            return;
                        }
                        try
                        {
                            Logger.Log("auto-reattach after driver_closed: busid={0}", retryBusid);
                            await _api.AttachAsync(retryServer, retryBusid);
                        }
                        catch (Exception ex) { Logger.LogException("auto-reattach after driver_closed", ex); }
                    });
                    break;
                }
                Toast.ShowDetached(L.F("Toast_DetachedN", busid));
                break;
            case "attaching":
                card?.PokeBusy();
                if (reason == "renumbering_retry")
                    Toast.ShowInfo(L.F("Toast_ReEnumerating", busid));
                else if (reason == "waiting_free")
                    Toast.ShowInfo(L.F("Toast_WaitingFree", busid));
                else
                    Toast.ShowInfo(L.F("Toast_Attaching", busid));
                break;
            case "waiting_driver":
                card?.PokeBusy();
                Toast.ShowInfo(L.F("Toast_ConnectingDriver", busid));
                break;
            case "error":
            case "rejected":
            {
                var code = p.TryGetProperty("reason_code", out var cEl) ? cEl.GetString() : null;
                if (opId != 0 && card != null && card.BusyOpId != 0 && opId != card.BusyOpId)
                {
                    Logger.Log("attach_state {0} busid={1} op={2} ignored — stale (current op {3})",
                        state, busid, opId, card.BusyOpId);
                    break;
                }
                if (code == "held_by_self" || (code == null && reason != null && reason.Contains("idempotent")))
                {
                    if (card != null)
                    {
                        card.Attached = true;
                        card.ClearBusyForOp(opId);
                    }
                    _attached.MarkHeld(server, busid);
                    Toast.ShowInfo(L.F("Toast_AlreadyAttachedN", busid));
                    break;
                }
                bool transient = code is "cooldown" or "slot_full" or "duplicate" or "held_by_other";
                if (transient || (code == null && (reason is "cooldown" or "slot_full" or "duplicate" or "held_by_other")))
                {
                    Logger.Log("attach_state rejected busid={0} reason={1} — scheduling retry in 2.5s", busid, reason);
                    card?.ClearBusy();
                    var retryBusid = busid;
                    var retryServer = server;
                    var retryScheduled = DateTime.UtcNow;
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(2500);
                        if (UserDetachedSince(retryServer, retryBusid, retryScheduled))
                        {
                            Logger.Log("attach retry skipped: busid={0} detached by the user", retryBusid);
                            return;
                        }
                        try
                        {
                            Logger.Log("attach retry (after rejected/{0}): busid={1}", reason, retryBusid);
                            await _api.AttachAsync(retryServer, retryBusid);
                        }
                        catch (Exception ex) { Logger.LogException(string.Concat("attach retry after ", reason), ex); }
                    });
                    break;
                }
                _attached.MarkReleased(server, busid);
                if (code == "detach_wedged")
                {
                    Logger.Log("attach_state error busid={0} detach_wedged: {1}", busid, reason);
                    if (card != null)
                    {
                        card.Attached = false;
                        card.ClearBusy();
                    }
                    Toast.ShowError(L.F("Toast_DetachWedged", busid));
                    break;
                }
                bool wasBusy = card != null && card.IsBusy;
                bool missing = code is "not_found" or "port_not_connected"
                    || (code == null && reason != null
                        && (reason.StartsWith("not found", StringComparison.OrdinalIgnoreCase)
                            || reason.StartsWith("port is configured", StringComparison.OrdinalIgnoreCase)));
                if (!wasBusy && missing)
                {
                    // An autostart/replay attempt missed: no toast.
                    Logger.Log("attach_state rejected busid={0} reason={1} — autostart/replay miss, toast suppressed", busid, reason);
                    if (card != null)
                    {
                        card.Attached = false;
                        card.ClearBusy();
                    }
                    break;
                }
                Toast.ShowError(FriendlyErrors.Map(reason, null, L.F("Toast_AttachFailed", busid), null));
                if (card != null)
                {
                    card.Attached = false;
                    card.ClearBusy();
                }
                break;
            }
            case "detaching":
            {
                card?.PokeBusy();
                var code = p.TryGetProperty("reason_code", out var cEl) ? cEl.GetString() : null;
                if (code != "plugout_pending")
                    Toast.ShowInfo(L.F("Toast_Detaching", busid));
                break;
            }
        }
    }

    private void OnDeviceStateChanged(System.Text.Json.JsonElement p)
    {
        var busid = p.TryGetProperty("busid", out var bEl) ? bEl.GetString() : null;
        if (string.IsNullOrEmpty(busid)) return;
        int inUse = TryInt(p, "in_use", 0);
        string? server = p.TryGetProperty("server", out var sEl) ? sEl.GetString() : null;
        if (string.IsNullOrEmpty(server)) server = SelectedServer?.Name;
        Logger.Log("device_state_changed busid={0} server={1} in_use={2}", busid, server ?? "", inUse);
        int handover = TryInt(p, "handover", 0);
        if (handover != 0 && !string.IsNullOrEmpty(server)) _handoverServers.Add(server);

        var card = FindDevice(busid, server);
        if (card is not null)
        {
            card.InUseRemotely = inUse != 0;
            card.HandoverSupported = handover != 0;
            // in_use dropped to 0 while the card still shows Attached: verify
            // against the daemon's attachment list on a background task, then
            // clear the card on the dispatcher if the daemon holds no slot.
            if (inUse == 0 && card.Attached)
            {
                var verifyServer = server;
                var verifyBusid = busid;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var still = await _api.ListAttachmentsAsync();
                        bool held = still != null && still.Any(a =>
                            a.Busid == verifyBusid
                            && (string.IsNullOrEmpty(a.Server) || string.IsNullOrEmpty(verifyServer)
                                || a.Server == verifyServer));
                        if (held)
                        {
                            Logger.Log("device_state_changed in_use=0 for {0} ignored — daemon still holds the slot (stale server broadcast)", verifyBusid);
                            return;
                        }
                        await Dispatcher.UIThread.InvokeAsync(() =>
                        {
                            var c = FindDevice(verifyBusid, verifyServer);
                            if (c is not null && c.Attached)
                            {
                                Logger.Log("device_state_changed in_use=0 for {0}: daemon holds no slot — clearing Attached", verifyBusid);
                                c.Attached = false;
                                _attached.MarkReleased(verifyServer, verifyBusid);
                            }
                        });
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException("device_state_changed in_use=0 verify", ex);
                    }
                });
            }
        }
    }

    /// <summary>
    /// Hooked by the main window: shows the take-back question and returns
    /// approve/deny. Null disables the prompt.
    /// </summary>
    public Func<string, string, int, Task<bool>>? HandoverPromptHandler { get; set; }

    private void OnHandoverPrompt(System.Text.Json.JsonElement p)
    {
        var busid = p.TryGetProperty("busid", out var bEl) ? bEl.GetString() : null;
        if (string.IsNullOrEmpty(busid)) return;
        var server = p.TryGetProperty("server", out var sEl) ? sEl.GetString() : null;
        var requester = p.TryGetProperty("requester", out var rEl) ? rEl.GetString() ?? "" : "";
        int timeoutMs = TryInt(p, "timeout_ms", 60000);

        var card = FindDevice(busid, server);
        var name = card is not null ? card.DisplayName : busid;
        Logger.Log("handover_prompt busid={0} server={1} requester={2} timeout={3} taken={4}",
            busid, server ?? "", requester, timeoutMs, TryInt(p, "taken", 0));

        // "taken": the device has already been handed over server-side, so no
        // dialog is shown; this instance releases its hold.
        if (TryInt(p, "taken", 0) != 0)
        {
            Toast.ShowInfo(L.F("Handover_Taken", requester, name ?? busid));
            if (card is not null && card.Attached)
                _ = DetachTakenAsync(card);
            return;
        }

        if (HandoverPromptHandler is null) return;
        _handoverQueue.Enqueue(new PendingHandover(
            server, busid, requester, name ?? busid,
            DateTime.UtcNow.AddMilliseconds(timeoutMs)));
        if (!_handoverPumpRunning) _ = PumpHandoverQueueAsync();
    }

    // Prompt pump: at most one dialog open at a time, FIFO, with an expiry
    // gate so a request whose window has ended is declined without a dialog.
    private async Task PumpHandoverQueueAsync()
    {
        if (_handoverPumpRunning) return;
        _handoverPumpRunning = true;
        try
        {
            while (_handoverQueue.Count > 0)
            {
                var req = _handoverQueue.Dequeue();
                var handler = HandoverPromptHandler;
                if (handler is null) break;
                var remaining = (int)(req.Deadline - DateTime.UtcNow).TotalMilliseconds;
                if (remaining <= 1000)
                {
                    // Window already over — no dialog, answer with a denial.
                    Logger.Log("handover_prompt skipped (expired in queue) busid={0} server={1}",
                        req.Busid, req.Server ?? "");
                    await SendHandoverDecisionAsync(req.Server, req.Busid, false);
                    continue;
                }
                bool approve = false;
                try { approve = await handler(req.Requester, req.Name, remaining); }
                catch (Exception ex) { Logger.LogException("HandoverPrompt dialog", ex); }
                await SendHandoverDecisionAsync(req.Server, req.Busid, approve);
                // On approve the GUI releases the board itself right after the
                // decision is sent.
                if (approve)
                {
                    var card = FindDevice(req.Busid, req.Server);
                    if (card is not null && card.Attached)
                    {
                        try { await DoDetachAsync(card); }
                        catch (Exception ex) { Logger.LogException("HandoverApprove detach", ex); }
                    }
                }
            }
        }
        finally
        {
            _handoverPumpRunning = false;
        }
    }

    /// <summary>
    /// "taken" while this instance is the device's holder: release it through
    /// the same path a manual detach uses. A refused detach is only logged.
    /// </summary>
    private async Task DetachTakenAsync(DeviceModel dev)
    {
        try
        {
            await DoDetachAsync(dev);
        }
        catch (Exception ex) { Logger.LogException("HandoverTaken detach", ex); }
    }

    private async Task SendHandoverDecisionAsync(string? server, string busid, bool approve)
    {
        try
        {
            await _api.HandoverDecisionAsync(server, busid, approve);
        }
        catch (Exception ex) { Logger.LogException("HandoverDecision send", ex); }
    }

    private void OnHandoverResult(System.Text.Json.JsonElement p)
    {
        var busid = p.TryGetProperty("busid", out var bEl) ? bEl.GetString() : null;
        if (string.IsNullOrEmpty(busid)) return;
        var server = p.TryGetProperty("server", out var sEl) ? sEl.GetString() : null;
        int status = TryInt(p, "status", -1);

        var card = FindDevice(busid, server);
        var name = card is not null ? card.DisplayName : busid;
        Logger.Log("handover_result busid={0} server={1} status={2}", busid, server ?? "", status);

        switch (status)
        {
            case 1: // granted — this instance attaches the device
                Toast.ShowSuccess(L.F("Handover_Granted", name ?? busid));
                if (card is not null) _ = DoAttachAsync(card);
                break;
            case 2: // denied
                Toast.ShowError(L.F("Handover_Denied", name ?? busid));
                break;
            default: // timeout
                Toast.ShowInfo(L.F("Handover_Timeout", name ?? busid));
                break;
        }
    }

    private async Task ReplayLocalServersAsync()
    {
        // Register every configured server with the daemon. Skip names that
        // already exist; never call RemoveServer automatically.
        int added = 0, duplicates = 0, failed = 0;
        var noIdentityNames = new List<string>();
        var keyLoadNames = new List<string>();
        foreach (var srv in _config.Model.Servers)
        {
            try
            {
                await _api.AddServerAsync(srv.Name, srv.Host, srv.Port,
                    srv.Pubkey,
                    string.IsNullOrEmpty(srv.ClientKeyFile) ? null : srv.ClientKeyFile,
                    srv.AutoReconnect);
                added++;
            }
            catch (DaemonException dex) when (dex.Code == "duplicate")
            {
                duplicates++;
            }
            catch (DaemonException dex) when (dex.Code == "no_identity")
            {
                // Old config: missing client_key_file. The GUI's Edit dialog fixes it.
                Logger.Log("ReplayLocalServers: '{0}' rejected with no_identity — needs client_key_file; edit server in GUI to fix", srv.Name);
                noIdentityNames.Add(srv.Name);
                failed++;
            }
            catch (DaemonException dex) when (dex.Code == "key_load")
            {
                // The identity file is missing or unreadable.
                Logger.Log("ReplayLocalServers: '{0}' rejected with key_load — file '{1}' missing or unreadable",
                    srv.Name, srv.ClientKeyFile);
                keyLoadNames.Add(srv.Name);
                failed++;
            }
            catch (Exception ex)
            {
                Logger.Log("ReplayLocalServers: '{0}' failed: {1}", srv.Name, ex.Message);
                failed++;
            }
        }
        if (added > 0 || failed > 0)
        {
            var sb = new StringBuilder();
            sb.Append(L.F("Sync_Synced", added));
            if (duplicates > 0) sb.Append(L.F("Sync_Duplicates", duplicates));
            if (failed > 0) sb.Append(L.F("Sync_Failed", failed));
            if (noIdentityNames.Count > 0)
                sb.Append(L.F("Sync_NoKey", string.Join(", ", noIdentityNames)));
            if (keyLoadNames.Count > 0)
                sb.Append(L.F("Sync_KeyLoadFailed", string.Join(", ", keyLoadNames)));
            if (failed > 0) Toast.ShowError(sb.ToString());
            else Toast.ShowInfo(sb.ToString());
        }
    }

    private void OnDaemonDisconnected(object? sender, string reason)
    {
        Dispatcher.UIThread.Post(() =>
        {
            StatusText = L.T("Main_Reconnecting");
            foreach (var s in Servers) s.State = ServerConnectionState.Unknown;
            Devices.Clear();
            OnPropertyChanged(nameof(SelectedIsEmpty));
            OnPropertyChanged("IsDaemonDisconnected");

            // The engine that answers on the next connection may not know our
            // sessions — drop the tracker so the next snapshot seeds truthfully.
            _attached.Clear();
        });
    }

    // -------------------------------------------------------------------------
    // Server refresh
    // -------------------------------------------------------------------------

    /// <summary>
    /// Syncs Servers list with daemon's current state. Adds servers that exist
    /// in daemon but not in GUI (e.g. added by service or another instance);
    /// removes servers that aren't in daemon anymore. Updates State for any
    /// that are present. Toasts failure but doesn't reset selection.
    /// </summary>
    public async Task RefreshServersAsync()
    {
        if (!_daemon.IsConnected) return;
        try
        {
            var daemonList = await _api.ListServersAsync();
            // Drop stale rows.
            var daemonNames = new HashSet<string>();
            foreach (var s in daemonList) daemonNames.Add(s.Name);
            for (int i = Servers.Count - 1; i >= 0; i--)
            {
                if (!daemonNames.Contains(Servers[i].Name))
                {
                    Logger.Log("RefreshServers: pruning stale row '{0}' (not in daemon list)", Servers[i].Name);
                    Servers.RemoveAt(i);
                }
            }

            // Add or update.
            foreach (var d in daemonList)
            {
                var existing = FindServer(d.Name);
                if (existing == null)
                {
                    existing = new ServerListItem
                    {
                        Name = d.Name,
                        HostPort = $"{d.Host}:{d.Port}",
                    };
                    Servers.Add(existing);
                }
                else
                {
                    existing.HostPort = $"{d.Host}:{d.Port}";
                }

                var newState = d.State switch
                {
                    "connected"    => ServerConnectionState.Connected,
                    "connecting"   => ServerConnectionState.Reconnecting,
                    "disconnected" => ServerConnectionState.Disconnected,
                    "failed"       => ServerConnectionState.Failed,
                    _              => ServerConnectionState.Unknown,
                };
                if (existing.State != newState)
                {
                    Logger.Log("RefreshServers: '{0}' State {1} -> {2} (from raw '{3}'), brush={4}",
                        existing.Name, existing.State, newState, d.State, existing.StateBrush?.GetType().Name ?? "null");
                    existing.State = newState;
                }
                existing.LastError = d.LastError;
                existing.ReconnectAttempts = d.ReconnectAttempts;
                if (existing.State == ServerConnectionState.Connected)
                {
                    existing.LastError = "";
                    existing.ReconnectAttempts = 0;
                }
            }

            OnPropertyChanged(nameof(IsEmpty));
            if (SelectedServer == null && Servers.Count > 0)
                SelectedServer = Servers[0];
        }
        catch (Exception ex)
        {
            Toast.ShowError(L.F("Toast_ListServersFailed", ex.Message));
        }
    }

    // -------------------------------------------------------------------------
    // Server list editing
    // -------------------------------------------------------------------------

    [RelayCommand]
    private async Task AddServerAsync()
    {
        var args = new AddServerRequestedEventArgs();
        AddServerRequested?.Invoke(this, args);
        var model = await args.Completion.Task;
        if (model != null) await CommitServerChangeAsync(model, isEdit: false);
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task EditServerAsync(ServerListItem? item)
    {
        if (item == null) return;
        // Look up the persisted ServerModel so the dialog has full data
        // (the row only carries Host:Port for display).
        var existing = _config.Model.FindServer(item.Name);
        if (existing == null) return;

        var args = new AddServerRequestedEventArgs { ExistingServer = existing };
        AddServerRequested?.Invoke(this, args);
        var model = await args.Completion.Task;
        if (model != null) await CommitServerChangeAsync(model, isEdit: true, originalName: item.Name);
    }

    /// <summary>
    /// Row reconnect button: asks the daemon for an immediate forced reconnect.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task ReconnectServerAsync(ServerListItem? item)
    {
        if (item == null) return;
        try
        {
            await _api.ReconnectServerAsync(item.Name, force: true);
            Toast.ShowInfo(L.F("Toast_ReconnectScheduled", item.Name));
        }
        catch (Exception ex)
        {
            Toast.ShowError(L.F("Toast_ReconnectFailed", ex.Message));
        }
    }

    [RelayCommand(AllowConcurrentExecutions = true)]
    private async Task RemoveServerAsync(ServerListItem? item)
    {
        if (item == null) return;

        Logger.Log("RemoveServerAsync: entry, item={0} daemon.IsConnected={1}", item.Name, _daemon.IsConnected);

        // Optimistic local remove so the UI doesn't block on RPC roundtrip.
        Servers.Remove(item);
        OnPropertyChanged(nameof(IsEmpty));

        bool daemonOk = false;
        if (_daemon.IsConnected)
        {
            try
            {
                // Daemon's RemoveServer expects name; returns Ok on success.
                await _api.RemoveServerAsync(item.Name);
                daemonOk = true;
                try { await _api.SaveConfigAsync(); }
                catch (Exception saveEx) { Logger.LogException("RemoveServer.daemonSave", saveEx); }
            }
            catch (Exception ex)
            {
                // Daemon either rejected the remove OR the pipe broke mid-call.
                Logger.Log("RemoveServer: daemon RPC failed for '{0}': {1}", item.Name, ex.Message);
            }
        }

        // Always rewrite the config file so a stale on-disk model can't resurrect
        // the row on the next daemon connect.
        _config.Model.Servers.RemoveAll(s => s.Name == item.Name);
        // Re-derive the effective list so a system-pinned row goes through the
        // hide path instead of an unconditional user remove.
        try
        {
            _config.RefreshSystemServers();
        }
        catch (Exception ex) { Logger.LogException("RemoveServer.systemConfig", ex); }
        if (!_config.HideIfSystemServer(item.Name))
            Logger.Log("RemoveServer: '{0}' is pinned by the administrator (server.{0}.disabled locked) — it will come back",
                item.Name);
        try
        {
            _config.Save();
        }
        catch (Exception ex)
        {
            Logger.LogException("RemoveServer.localSave", ex);
        }

        if (daemonOk) Toast.ShowSuccess(L.F("Toast_Removed", item.Name));
        else if (_daemon.IsConnected)
            Toast.ShowError(L.F("Toast_RemovedCleanupFailed", item.Name));
        else Toast.ShowSuccess(L.F("Toast_RemovedConfig", item.Name));
    }

    /// <summary>
    /// Raised by AddServer and EditServer to show the server dialog. The
    /// handler completes the event args' Completion with the resulting model
    /// (or null when cancelled).
    /// </summary>
    public event EventHandler<AddServerRequestedEventArgs>? AddServerRequested;

    /// <summary>
    /// Common path for both Add and Edit completions. For Edit, also issue
    /// RemoveServer for the original name first so the daemon's table
    /// matches the new ServerModel (and so a rename doesn't leak under the
    /// old name).
    /// </summary>
    private async Task CommitServerChangeAsync(ServerModel model, bool isEdit, string? originalName = null)
    {
        // Local row update (works whether or not the daemon is connected).
        if (isEdit && originalName != null)
        {
            var localRow = FindServer(originalName);
            if (localRow != null) Servers.Remove(localRow);
        }
        else
        {
            var localExisting = FindServer(model.Name);
            if (localExisting != null) Servers.Remove(localExisting);
        }
        var newRow = new ServerListItem
        {
            Name = model.Name,
            HostPort = $"{model.Host}:{model.Port}",
            State = ServerConnectionState.Unknown,
        };
        Servers.Add(newRow);
        SelectedServer = newRow;
        OnPropertyChanged(nameof(IsEmpty));

        // On a rename, drop the entry under the old name; a system-provided
        // old name is hidden instead of vanishing silently.
        if (isEdit && originalName != null && originalName != model.Name)
        {
            _config.Model.Servers.RemoveAll(s => s.Name == originalName);
            try { _config.RefreshSystemServers(); }
            catch (Exception ex) { Logger.LogException("EditServer.systemConfig", ex); }
            _config.HideIfSystemServer(originalName);
        }
        else
        {
            _config.Model.Servers.RemoveAll(s => s.Name == model.Name);
        }

        // Always write to local config so the list survives a daemon restart.
        _config.Model.Servers.Add(model);
        // A server added or edited must not remain hidden from an earlier removal.
        _config.Model.HiddenServers.Remove(model.Name);
        try { _config.Save(); } catch (Exception ex) { Logger.LogException("CommitServer.localSave", ex); }

        if (!_daemon.IsConnected)
        {
            // Daemon not up yet — keep the row, skip the pipe RPCs.
            // ReplayLocalServersAsync will register with the daemon on next connect.
            Toast.ShowInfo(isEdit
                ? L.F("Toast_UpdatedOffline", model.Name)
                : L.F("Toast_AddedOffline", model.Name));
            return;
        }

        try
        {
            // Edit drops the original entry first so the daemon's map
            // reflects the new host/port/pubkey rather than coexisting.
            if (isEdit && originalName != null)
            {
                try { await _api.RemoveServerAsync(originalName); }
                catch (DaemonException dex) when (dex.Code == "unknown_server") { /* fine */ }
            }

            await _api.AddServerAsync(model.Name, model.Host, model.Port, model.Pubkey,
                                     string.IsNullOrWhiteSpace(model.ClientKeyFile) ? null : model.ClientKeyFile,
                                     model.AutoReconnect);
            // Persist daemon state — otherwise a daemon restart reloads stale config.
            // If SaveConfig fails, we warn the user but keep the in-memory row so
            // this session still works.
            string saveLocation = "";
            try
            {
                // SaveConfigAsync returns the config location the daemon wrote to.
                saveLocation = await _api.SaveConfigAsync();
                try { _config.Save(); } catch (Exception exSave) { Logger.LogException("CommitServer.localResave", exSave); }
            }
            catch (Exception ex)
            {
                Logger.LogException("CommitServer.daemonSave", ex);
                saveLocation = "";
            }

            // Pull fresh list to confirm host/port as daemon parsed them.
            await RefreshServersAsync();
            var verb = isEdit ? L.F("Toast_Updated", model.Name) : L.F("Toast_Added", model.Name);
            var loc = saveLocation.Length > 0
                ? ""
                : L.T("Toast_InMemoryOnly");
            var msg = verb + loc;
            if (saveLocation.Length > 0) Toast.ShowSuccess(msg);
            else Toast.ShowError(msg);  // a warning — shown in the error tone
        }
        catch (DaemonException dex) when (dex.Code == "duplicate")
        {
            Toast.ShowError(L.F("Toast_DuplicateServer", model.Name));
        }
        catch (Exception ex)
        {
            Toast.ShowError(L.F("Toast_DaemonRejected", ex.Message));
        }
    }

    private ServerListItem? FindServer(string name)
    {
        foreach (var s in Servers)
            if (s.Name == name) return s;
        return null;
    }
}
