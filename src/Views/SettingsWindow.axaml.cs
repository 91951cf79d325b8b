/*
 * Code-behind for a settings window that asks the user to confirm a restart when the log level or
 * language combo box changes. A log-level change restarts the service through the view model's
 * command, and only while the service is running. A language change relaunches the current
 * executable and then requests app shutdown. Both handlers share a ready flag, so selection
 * changes raised before the window has opened are ignored.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Fennefen.Gui.Localization;
using Fennefen.Gui.ViewModels;

namespace Fennefen.Gui.Views;

public partial class SettingsWindow : Window
{
    private bool _ready;

    public SettingsWindow()
    {
        InitializeComponent();
        // Posting defers the flag past the Opened event, so selections set while the window opens
        // raise no prompts.
        Opened += (_, _) => Dispatcher.UIThread.Post(() => _ready = true);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    private async void OnLogLevelSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        if (DataContext is not SettingsViewModel vm) return;
        if (!vm.IsServiceRunning) return;

        var dlg = new ConfirmDialog(L.T("LogLevel_RestartTitle"), L.T("LogLevel_RestartMessage"),
            L.T("LogLevel_RestartNow"), L.T("Common_Later"));
        var ok = await dlg.ShowDialog<bool>(this);
        if (!ok) return;

        // If the command cannot execute, the confirmed restart is silently skipped.
        if (vm.RestartServiceCommand.CanExecute(null))
            await vm.RestartServiceCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Every culture other than Russian maps to "en"; for example, German yields "en".
    /// </summary>
    internal static string SelectedLanguageCode(System.Globalization.CultureInfo culture) =>
        culture.TwoLetterISOLanguageName == "ru" ? "ru" : "en";

    private async void OnLanguageSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        if (sender is not ComboBox combo) return;

        // Index 0 => auto, follow installed; 1 => en, 2 => ru.
        var newCode = combo.SelectedIndex switch
        {
            1 => "en",
            2 => "ru",
            _ => SelectedLanguageCode(System.Globalization.CultureInfo.InstalledUICulture),
        };
        // Choosing auto on a Russian install while already running in Russian gives "ru" == "ru",
        // so there is no prompt.
        var current = SelectedLanguageCode(System.Globalization.CultureInfo.CurrentUICulture);
        if (newCode == current) return;

        var dlg = new ConfirmDialog(L.T("Lang_RestartTitle"), L.T("Lang_RestartMessage"),
            L.T("Lang_RestartNow"), L.T("Common_Later"));
        var ok = await dlg.ShowDialog<bool>(this);
        if (!ok) return;

        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exe,
                    UseShellExecute = false,
                });
        }
        catch (Exception ex) { Services.Logger.LogException("Language restart: relaunch", ex); }

        // Shutdown runs even when ProcessPath was empty or the relaunch failed and was logged.
        App.RequestShutdown();
    }
}
