/*
 * A two-choice dialog whose constructor fills the title, message and button labels; the primary
 * button closes it with true, the secondary with false.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace Fennefen.Gui.Views;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public ConfirmDialog(string title, string message, string primaryLabel, string secondaryLabel)
        : this()
    {
        Title = title;
        this.FindControl<TextBlock>("TitleText")!.Text = title;
        this.FindControl<TextBlock>("MessageText")!.Text = message;
        this.FindControl<Button>("PrimaryButton")!.Content = primaryLabel;
        this.FindControl<Button>("SecondaryButton")!.Content = secondaryLabel;
    }

    /// <summary>
    /// The value passed to Close becomes the result of an awaited ShowDialog call.
    /// </summary>
    private void OnPrimaryClick(object? sender, RoutedEventArgs e) => Close(true);

    private void OnSecondaryClick(object? sender, RoutedEventArgs e) => Close(false);
}
