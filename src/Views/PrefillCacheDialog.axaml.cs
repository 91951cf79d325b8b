/*
 * Shows a command line in a selectable text block named "CommandBlock" and lets the user copy it
 * to the clipboard or close the window. The text-taking constructor chains to the parameterless
 * one, so the markup is loaded before the block is looked up.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Fennefen.Gui.Views;

public partial class PrefillCacheDialog : Window
{
    [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:RequiresUnreferencedCode", Justification = "Avalonia AOT source generator provides trim-safe alternate.")]
    [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL3050:RequiresDynamicCode", Justification = "Avalonia AOT source generator provides trim-safe alternate.")]
    public PrefillCacheDialog()
    {
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>Convenience ctor that pre-fills the command field.</summary>
    public PrefillCacheDialog(string commandLine) : this()
    {
        var block = this.FindControl<SelectableTextBlock>("CommandBlock");
        // If no control with that name exists, the text is silently left unset.
        if (block is not null) block.Text = commandLine;
    }

    private async void OnCopyClick(object? sender, RoutedEventArgs e)
    {
        var cb = Clipboard;
        // With no clipboard available, the copy does nothing.
        if (cb is null) return;
        var text = this.FindControl<SelectableTextBlock>("CommandBlock")?.Text ?? "";
        // Empty or missing text leaves the clipboard's current contents unchanged.
        if (!string.IsNullOrEmpty(text))
        {
            await cb.SetTextAsync(text);
        }
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
