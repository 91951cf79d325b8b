/*
 * Shows a localized approve/deny prompt for a handover request and closes with true on approve, or
 * false on deny or when a one-second countdown runs out. The constructor fills in the texts, seeds
 * the countdown and starts the timer. Every close path stops the timer, and the Closed handler
 * also stops it when the window closes any other way.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Fennefen.Gui.Localization;

namespace Fennefen.Gui.Views;

/// <summary>
/// YES/NO prompt shown when another client asks for a device attached here
/// (a handover request).
/// Auto-denies after the provided timeout so the caller never waits forever.
/// </summary>
public partial class HandoverPromptDialog : Window
{
    private DispatcherTimer? _timer;
    private int _secondsLeft;

    public HandoverPromptDialog() => AvaloniaXamlLoader.Load(this);

    public HandoverPromptDialog(string requester, string deviceName, int timeoutMs)
        : this()
    {
        Title = L.T("Handover_PromptTitle");

        this.FindControl<TextBlock>("TitleText")!.Text = L.T("Handover_PromptTitle");

        this.FindControl<TextBlock>("MessageText")!.Text = L.F("Handover_PromptBody", requester, deviceName);

        this.FindControl<Button>("ApproveButton")!.Content = L.T("Handover_Approve");

        this.FindControl<Button>("DenyButton")!.Content = L.T("Handover_Deny");

        // Converts to whole seconds with a minimum of one, so 2500 ms gives 2 and 400 ms gives 1.
        _secondsLeft = Math.Max(1, timeoutMs / 1000);
        UpdateCountdown();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += OnTick;
        _timer.Start();
        Closed += (_, _) => StopTimer();
    }

    /// <summary>
    /// Runs once a second. With 2 seconds left, the second tick closes the dialog as a denial.
    /// </summary>
    private void OnTick(object? sender, EventArgs e)
    {
        _secondsLeft--;
        if (_secondsLeft <= 0)
        {
            StopTimer();
            Close(false);
            return;
        }
        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        var countdown = this.FindControl<TextBlock>("CountdownText");
        if (countdown is not null)
            countdown.Text = L.F("Handover_Countdown", _secondsLeft);
    }

    private void StopTimer()
    {
        // Repeated calls do nothing, because after the first call the timer is already null.
        if (_timer is null) return;
        _timer.Stop();
        _timer.Tick -= OnTick;
        _timer = null;
    }

    private void OnApproveClick(object? sender, RoutedEventArgs e)
    {
        StopTimer();
        Close(true);
    }

    private void OnDenyClick(object? sender, RoutedEventArgs e)
    {
        StopTimer();
        Close(false);
    }
}
