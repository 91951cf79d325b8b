/*
 * Connects the main window to its MainWindowViewModel. When the data context changes, the view
 * model's request events are moved from the old model to the new one, and each request is answered
 * with a modal dialog or a file picker owned by this window. A SessionLockMonitor is created on
 * the first open and released in OnClosed. It forwards session lock, unlock, disconnect and
 * reconnect to the view model. Clicking the close button hides the window unless shutdown was
 * requested or close-to-tray is off. Context-menu clicks on server rows are resolved to a
 * ServerListItem and run the matching command only when CanExecute allows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Reactive;
using Avalonia.VisualTree;
using Fennefen.Gui.Models;
using Fennefen.Gui.Services;
using Fennefen.Gui.ViewModels;
using System;
using System.Threading.Tasks;

namespace Fennefen.Gui.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Null until the first OnOpened and again after OnClosed.
    /// </summary>
    private SessionLockMonitor? _lockMonitor;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        Closing += OnMainWindowClosing;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // The guard keeps a single monitor and a single set of subscriptions if OnOpened runs more
        // than once.
        if (_lockMonitor is not null) return;
        _lockMonitor = new SessionLockMonitor(this);
        _lockMonitor.Locked       += OnSessionLocked;
        _lockMonitor.Unlocked     += OnSessionUnlocked;
        _lockMonitor.Disconnected += OnSessionDisconnected;
        _lockMonitor.Reconnected  += OnSessionReconnected;
    }

    /// <summary>
    /// Each session handler does nothing when the data context is not a MainWindowViewModel.
    /// </summary>
    private void OnSessionLocked()
    {
        (DataContext as MainWindowViewModel)?.DetachAllOnLockAsync();
    }

    private void OnSessionUnlocked()
    {
        (DataContext as MainWindowViewModel)?.ReattachOnUnlockAsync();
    }

    private void OnSessionDisconnected()
    {
        (DataContext as MainWindowViewModel)?.StopEngineOnSessionAwayAsync();
    }

    private void OnSessionReconnected()
    {
        (DataContext as MainWindowViewModel)?.StartEngineOnSessionBackAsync();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Handlers are removed before Dispose, so the monitor can no longer call back into this
        // window.
        if (_lockMonitor is not null)
        {
            _lockMonitor.Locked       -= OnSessionLocked;
            _lockMonitor.Unlocked     -= OnSessionUnlocked;
            _lockMonitor.Disconnected -= OnSessionDisconnected;
            _lockMonitor.Reconnected  -= OnSessionReconnected;
            _lockMonitor.Dispose();
            _lockMonitor = null;
        }
        base.OnClosed(e);
    }

    private void OnMainWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // An application shutdown was requested: let the window actually close.
        if (App.ShutdownRequested) return;

        // Close-to-tray turned off in the settings: [X] is a real close.
        if (!App.MinimizeToTrayEnabled) return;

        // Cancelling the close and hiding the window keeps the window and its view model alive
        // while the window leaves the screen.
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// The layout is built in code by BuildLayout, not loaded from markup.
    /// </summary>
    private void InitializeComponent() => BuildLayout();

    private void OnToastDismissClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel vm) vm.Toast.Dismiss();
    }

    private MainWindowViewModel? _boundVm;

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Handlers on the previous model are removed first, so a replaced model no longer opens
        // dialogs here and no model is subscribed twice.
        if (_boundVm is not null)
        {
            _boundVm.AddServerRequested   -= OnAddServerRequested;
            _boundVm.SettingsRequested    -= OnSettingsRequested;
            _boundVm.ImportConfigRequested -= OnImportConfigRequested;
            _boundVm.DiagnosticsRequested -= OnDiagnosticsRequested;
            _boundVm.HandoverPromptHandler = null;
            _boundVm = null;
        }
        if (DataContext is MainWindowViewModel vm)
        {
            vm.AddServerRequested    += OnAddServerRequested;
            vm.SettingsRequested     += OnSettingsRequested;
            vm.ImportConfigRequested += OnImportConfigRequested;
            vm.DiagnosticsRequested  += OnDiagnosticsRequested;
            // The view model asks for handover decisions through this delegate, which is cleared
            // again when the model is unbound.
            vm.HandoverPromptHandler = ShowHandoverPromptAsync;
            _boundVm = vm;
        }
    }

    /// <summary>
    /// Show the handover decision dialog and return the operator's answer
    /// (true when the handover was accepted).
    /// </summary>
    private Task<bool> ShowHandoverPromptAsync(string requester, string deviceName, int timeoutMs)
    {
        var dlg = new HandoverPromptDialog(requester, deviceName, timeoutMs);
        // If the dialog closes without setting a result, ShowDialog<bool> yields false, which
        // counts as declined.
        return dlg.ShowDialog<bool>(this);
    }

    private async void OnSettingsRequested(object? sender, EventArgs e)
    {
        if (_boundVm is null) return;
        // A fresh settings view model is created each time the window opens.
        var settingsVm = _boundVm.CreateSettingsViewModel();
        var window = new SettingsWindow { DataContext = settingsVm };
        await window.ShowDialog(this);
    }

    private async void OnDiagnosticsRequested(object? sender, string content)
    {
        var window = new DiagnosticsWindow(content);
        await window.ShowDialog(this);
    }

    private async void OnAddServerRequested(object? sender, AddServerRequestedEventArgs e)
    {
        try
        {
            var editorVm = new ServerEditorViewModel(e.ExistingServer);
            // GenerateKey stays null when no view model is bound.
            var window = new ServerEditorWindow
            {
                DataContext = editorVm,
                GenerateKey = _boundVm is null ? null : _boundVm.GenerateKeyAsync,
            };
            var result = await window.ShowDialog<object?>(this);
            // Any result that is not a ServerModel, including null from a dismissed dialog,
            // completes the request with null. The requester receives the outcome through
            // Completion.
            e.Completion.SetResult(result as ServerModel);
        }
        catch (Exception ex)
        {
            // The failure goes to Completion rather than escaping this async void handler, where
            // the requester could not observe it.
            e.Completion.SetException(ex);
        }
    }

    /// <summary>
    /// "Import from file…": the operator picks an existing fennefen config.ini
    /// and the view model applies it.
    /// </summary>
    private async void OnImportConfigRequested(object? sender, EventArgs e)
    {
        if (_boundVm is null) return;
        try
        {
            var topLevel = TopLevel.GetTopLevel(this);
            // Without a top-level the picker cannot be shown, so the import is skipped.
            if (topLevel is null) return;

            var files = await topLevel.StorageProvider.OpenFilePickerAsync(
                new FilePickerOpenOptions
                {
                    Title         = "Import fennefen config",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("fennefen config (*.ini)") { Patterns = new[] { "*.ini" } },
                        FilePickerFileTypes.All,
                    },
                });

            if (files.Count == 0) return; // user cancelled

            // TryGetLocalPath returns null for items without a local path, and Path.LocalPath is
            // then the fallback. The existence check drops anything that still does not name a
            // file on disk.
            var path = files[0].TryGetLocalPath() ?? files[0].Path.LocalPath;
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return;

            await _boundVm.ApplyImportFromFileAsync(path, false);
        }
        catch (Exception ex)
        {
            // Errors are logged and shown in the status text instead of being rethrown from async
            // void.
            Logger.LogException("ImportConfig", ex);
            if (_boundVm is not null) _boundVm.StatusText = $"Import failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Resolve which ServerListItem a context-menu click targets. The MenuItem's
    /// Tag is checked first, then its DataContext, then the DataContext of the
    /// context menu's placement target; the selected server is the last resort.
    /// </summary>
    private (ServerListItem? item, MainWindowViewModel? vm) ResolveCtxMenuTarget(object? sender)
    {
        // Every branch returns the root view model as well, so callers can run its commands.
        var vmRoot = DataContext as MainWindowViewModel;
        if (sender is not MenuItem mi)
            return (null, vmRoot);

        if (mi.Tag is ServerListItem tagged)
            return (tagged, vmRoot);

        if (mi.DataContext is ServerListItem fromMenu)
            return (fromMenu, vmRoot);

        // Fallback: the host control of the context menu carries the row DataContext.
        var ancestor = mi.FindLogicalAncestorOfType<ContextMenu>();
        // The logical-tree walk from the menu item to its ContextMenu reaches the control the menu
        // was opened on, which carries the row's data.
        if (ancestor?.PlacementTarget is Control host)
            if (host.DataContext is ServerListItem fromHost)
                return (fromHost, vmRoot);

        // The same lookup through the visual tree covers the case where the logical walk finds no
        // menu.
        var contextMenu = mi.FindAncestorOfType<ContextMenu>();
        if (contextMenu?.PlacementTarget is Control hostVisual)
            if (hostVisual.DataContext is ServerListItem fromHostVisual)
                return (fromHostVisual, vmRoot);

        // This can be null when nothing is selected, and the click handlers then do nothing.
        return (vmRoot?.SelectedServer, vmRoot);
    }

    private void OnServerReconnectClick(object? sender, RoutedEventArgs e)
    {
        var (item, vm) = ResolveCtxMenuTarget(sender);
        Logger.Log("OnServerReconnectClick: item={0} vm={1}", item?.Name ?? "<null>", vm is null ? "<null>" : "ok");
        // The command runs only for a resolved item whose CanExecute is true. Any other click is
        // only logged.
        if (item is not null && vm?.ReconnectServerCommand.CanExecute(item) == true)
            vm.ReconnectServerCommand.Execute(item);
    }

    private void OnServerEditClick(object? sender, RoutedEventArgs e)
    {
        var (item, vm) = ResolveCtxMenuTarget(sender);
        // The log records whether the command would run before it is attempted, which helps trace
        // clicks that seem to do nothing.
        Logger.Log("OnServerEditClick: item={0} vm={1} canExec={2}",
            item?.Name ?? "<null>", vm is null ? "<null>" : "ok",
            item is not null && vm?.EditServerCommand.CanExecute(item) == true);
        if (item is not null && vm?.EditServerCommand.CanExecute(item) == true)
            vm.EditServerCommand.Execute(item);
    }

    private void OnServerRemoveClick(object? sender, RoutedEventArgs e)
    {
        var (item, vm) = ResolveCtxMenuTarget(sender);
        Logger.Log("OnServerRemoveClick: item={0} vm={1} canExec={2}",
            item?.Name ?? "<null>", vm is null ? "<null>" : "ok",
            item is not null && vm?.RemoveServerCommand.CanExecute(item) == true);
        // Removal goes through the same CanExecute gate, so a row the view model refuses is left
        // in place.
        if (item is not null && vm?.RemoveServerCommand.CanExecute(item) == true)
            vm.RemoveServerCommand.Execute(item);
    }

    private async void OnPrefillCacheClick(object? sender, RoutedEventArgs e)
    {
        // The button's DataContext is its device row, and clicks from any other sender are
        // ignored.
        if (sender is not Button btn) return;
        var device = btn.DataContext as DeviceModel;
        if (device is null) return;
        var mainVm = DataContext as MainWindowViewModel;
        if (mainVm is null) return;
        // Show the prefill cache command for the targeted device in a modal.
        var commandLine = mainVm.FormatPrefillCacheCommand(device);

        var dialog = new PrefillCacheDialog(commandLine);
        // The dialog is modal over this window, and the handler resumes only after the dialog
        // closes.
        await dialog.ShowDialog(this);
    }
}
