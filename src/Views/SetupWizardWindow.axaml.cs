/*
 * Handles the setup wizard's Finish button by applying the chosen mode through the view model,
 * unless it was already applied, then closing.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Fennefen.Gui.ViewModels;

namespace Fennefen.Gui.Views;

public partial class SetupWizardWindow : Window
{
    public SetupWizardWindow() => InitializeComponent();

    private async void OnFinishClick(object? sender, RoutedEventArgs e)
    {
        // Without the expected view model there is nothing to apply, so the window simply closes.
        if (DataContext is not SetupWizardViewModel vm)
        {
            Close();
            return;
        }

        if (vm.ModeAlreadyApplied)
        {
            // Nothing to do; just close as configured.
            vm.FinishCommand.Execute(null);
            Close();
            return;
        }

        try
        {
            await vm.ApplyModeCommand.ExecuteAsync(null);
            // If applying finishes without setting ModeDone, the window stays open.
            if (vm.ModeDone)
            {
                vm.FinishCommand.Execute(null);
                Close();
            }
        }
        catch (Exception ex)
        {
            // Surface whatever the apply path threw.
            vm.ModeStatus = $"Apply failed: {ex.Message}";
        }
    }
}
