using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Fennefen.Gui.Views;

/// <summary>
/// Small, resizable window that shows a longer diagnostic report or log,
/// preserving line breaks and copied verbatim — unlike a MessageBox this lets
/// the user Copy (to the clipboard) everything for a bug report.
/// </summary>
public partial class DiagnosticsWindow : Window
{
    public DiagnosticsWindow() => AvaloniaXamlLoader.Load(this);

    /// <summary>Creates a window pre-filled with <paramref name="text"/>.</summary>
    public DiagnosticsWindow(string text) : this()
    {
        if (this.FindControl<SelectableTextBlock>("ContentBlock") is { } block) block.Text = text;
    }

    private async void OnCopyClick(object? sender, RoutedEventArgs e)
    {
        IClipboard? clipboard = Clipboard;
        if (clipboard is null) return;
        string text = this.FindControl<SelectableTextBlock>("ContentBlock")?.Text ?? "";
        if (!string.IsNullOrEmpty(text)) await clipboard.SetTextAsync(text);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
