using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Fennefen.Gui.ViewModels;

/// <summary>
/// One row in the Servers list. Holds the immutable identity (name, host:port) and the
/// mutable connection state (Connected / Reconnecting / Disconnected / Failed).
/// </summary>
public sealed partial class ServerListItem : ObservableObject
{
    public bool IsDataStale =>
        State == ServerConnectionState.Connected
        && (DateTime.UtcNow - LastEventUtc).TotalSeconds > 30;

    /// <summary>
    /// Human-readable countdown for the next reconnect attempt — "Next try in 1m 12s". Empty when
    /// no attempt is scheduled or the scheduled time has already passed.
    /// </summary>
    public string ReconnectCountdownText
    {
        get
        {
            if (ReconnectNextAttemptUtc is not { } at) return "";
            var seconds = (int)Math.Round((at - DateTime.UtcNow).TotalSeconds);
            if (seconds <= 0) return "";
            if (seconds < 60) return $"Next try in {seconds}s";
            var m = seconds / 60;
            var s = seconds % 60;
            return $"Next try in {m}m {s:D2}s";
        }
    }

    /// <summary>
    /// Called by the per-second tick while this entry is reconnecting — re-emit
    /// the countdown props so the UI counters animate without us restructuring the whole row.
    /// </summary>
    public void NotifyCountdownTick()
    {
        if (ReconnectNextAttemptUtc is not null)
        {
            OnPropertyChanged(nameof(ReconnectCountdownText));
            OnPropertyChanged(nameof(StateTooltip));
        }
        // Stale flag re-check too — reading the property on Connected entries adds a real
        // wall-clock comparison they might otherwise be missing.
        if (State == ServerConnectionState.Connected)
            OnPropertyChanged(nameof(IsDataStale));
    }

    /// <summary>
    /// Dot color in the Servers panel. Centralized here so the state→color mapping isn't
    /// duplicated at every binding site.
    ///
    /// Maps the state to a theme brush key and falls back on hardcoded colors if the theme key
    /// isn't found.
    ///
    /// Colors: green = connected/active · amber = reconnect backoff · red = connection failed ·
    /// grey = disconnected or unknown. Keys are StatusSuccess/Warning/Danger/Neutral so the dot
    /// reads consistently with the rest of the UI.
    /// </summary>
    public IBrush StateBrush
    {
        get
        {
            string themeKey = State switch
            {
                ServerConnectionState.Connected     => "StatusSuccess",
                ServerConnectionState.Reconnecting  => "StatusWarning",
                ServerConnectionState.Failed        => "StatusDanger",
                _                                    => "StatusNeutral",
            };

            try
            {
                if (Application.Current is { } app &&
                    app.TryGetResource(themeKey, app.ActualThemeVariant, out var res) &&
                    res is IBrush themeBrush)
                {
                    return themeBrush;
                }
            }
            catch
            {
                // Fall through to the hardcoded fallback below.
            }

            return State switch
            {
                ServerConnectionState.Connected    => new SolidColorBrush(Color.Parse("#10B981"), 1.0),
                ServerConnectionState.Reconnecting => new SolidColorBrush(Color.Parse("#F59E0B"), 1.0),
                ServerConnectionState.Failed       => new SolidColorBrush(Color.Parse("#EF4444"), 1.0),
                _                                   => new SolidColorBrush(Color.Parse("#9CA3AF"), 1.0),
            };
        }
    }

    /// <summary>
    /// Hover tooltip for the state dot — explains the colour in plain words plus the most recent
    /// failure reason (when set). Useful when the dot is red and the user is left guessing why.
    /// </summary>
    public string StateTooltip
    {
        get
        {
            var headline = State switch
            {
                ServerConnectionState.Connected    => "Connected",
                ServerConnectionState.Reconnecting => ReconnectAttempts > 0
                    ? $"Reconnecting (attempt {ReconnectAttempts})"
                    : "Reconnecting…",
                ServerConnectionState.Disconnected => "Disconnected",
                ServerConnectionState.Failed       => "Connection failed",
                _                                   => "Status unknown",
            };
            // Tack on the precise countdown when in backoff.
            var countdown = ReconnectCountdownText;
            if (!string.IsNullOrEmpty(countdown)) headline = headline + " — " + countdown;

            var detail = LastError switch
            {
                "" => null,
                "no_identity"          => "Client key file not loaded",
                "key_load"             => "Client key file missing or unreadable",
                "no_pubkey"            => "Server public key not configured",
                "connect_refused"      => "Server refused the connection (is fennefen-server up?)",
                "connect_unreachable"  => "Server host unreachable (network or wrong host)",
                "handshake_io"         => "Connection lost during handshake",
                "handshake_bad_server" => "Server's pubkey doesn't match config",
                "handshake_other"      => "Cryptographic handshake failed",
                // Server hung up during the handshake — typically a wrong server pubkey configured
                // locally, or this client's key isn't enrolled on the server.
                "handshake_rejected"   => "Server hung up — wrong server pubkey, or key not enrolled?",
                "key_not_assigned"     => "This client's key isn't assigned to any user on the server",
                "ip_not_allowed"       => "Server doesn't allow this client from this IP",
                "tcp_connect_failed"   => "Couldn't reach the server (network or wrong host)",
                "dns_failed"           => "Hostname didn't resolve",
                _                      => $"Last error: {LastError}",
            };

            return string.IsNullOrEmpty(detail) ? headline : $"{headline}\n{detail}";
        }
    }

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _hostPort = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StateBrush), nameof(StateTooltip), nameof(IsDataStale))]
    private ServerConnectionState _state;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StateTooltip))]
    private string _lastError = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StateTooltip))]
    private int _reconnectAttempts;

    /// <summary>
    /// When the next redial is planned — drives the on-screen countdown ("Next try in 1m
    /// 12s") in the state tooltip. Null when no attempt is scheduled.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ReconnectCountdownText), nameof(StateTooltip))]
    private DateTime? _reconnectNextAttemptUtc;

    /// <summary>Wall-clock time of the most recent event for this server. Drives the stale-data indicator.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsDataStale))]
    private DateTime _lastEventUtc = DateTime.UtcNow;
}
