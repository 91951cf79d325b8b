using System;
using System.Threading;
using System.Threading.Tasks;

namespace Fennefen.Gui.Services;

public interface IDaemonClient
{
    bool IsConnected { get; }

    /// <summary>One-line diagnostic about the daemon-attach handshake state, used by
    /// the Device-level footer (`LabelDeviceDiag`) to help users debug a "Daemon:
    /// Disconnected" but yet-to-be-resolved condition. Not localized — it's a
    /// last-resort triage string, English regardless of UI culture.</summary>
    string DiagnosticStatus { get; }

    /// <summary>True while the GUI has been steered into Service-IPC mode by
    /// `StartAsync` after it detected an SCM-registered, RUNNING service on
    /// entry. When SCM-driven the SCM owns the daemon process lifetime — so
    /// `StopAsync` only disconnects the pipe and unsubscribes the mode
    /// listener, never sends `stop` to the daemon. Tray Reset UX likewise
    /// falls through to the Service-ctl `reset` command instead of
    /// `daemon_reset`.</summary>
    bool IsServiceMode { get; }

    /// <summary>Event for daemon unsolicited server notices (e.g. `status`,
    /// `server_disconnected`, `reconnecting`, `server_unavailable`). Emitted
    /// only while connected; subscribers should subscribe before calling
    /// StartAsync.</summary>
    System.Threading.Channels.ChannelReader<DaemonEvent> Events { get; }

    /// <summary>The named-pipe identifier we are connecting to (without the
    /// `\\.\pipe\` prefix). Surfaced so the GUI's Daemon tab can show it; users
    /// rely on this exact value when reporting IPC issues.</summary>
    string PipeName { get; }

    /// <summary>Path the GUI actually used (or tried) to spawn fennefend.exe.
    /// Empty string if auto-spawn never ran. Exposed for diagnostics so the
    /// Settings / Status view can surface a misconfigured `daemon_path`.</summary>
    string LastSpawnPath { get; }

    /// <summary>Last spawn failure message, or empty if no failure has been
    /// recorded. Parallel to LastSpawnPath for diagnostics.</summary>
    string LastSpawnError { get; }

    /// <summary>True after the user has explicitly pressed Stop. Cleared by
    /// EnsureRunning when the user presses Start again. Used by the window's
    /// close handler to decide whether to detach (Service stays running, daemon
    /// reconnects on next attach) or stop (left-over state — defensive against
    /// UI bugs that left the daemon running without a GUI).</summary>
    bool UserExplicitStop { get; set; }

    /// <summary>True while Windows is session-locked (WTS_SESSION_LOCK). Set by the
    /// window from `MainWindow.OnWtsSessionLock` — the WindowsServiceControl hook the
    /// window already installs — and never touched by this client itself. MUST stay soft:
    /// it only feeds the not-plugged-in alert suppression so the warning can't fire at the
    /// lock screen, where the user is unreachable. It does NOT gate pipe attach / keepalive —
    /// connection state is driven EXCLUSIVELY by the pipe EOF/flap detector so a transient
    /// session event can't leave the GUI falsely off/on while the daemon stays running.</summary>
    bool SessionAway { get; set; }

    event EventHandler? StatusChanged;
    /// <summary>Raised on every Connected transition (initial connect AND every reconnect). Subscribers can use
    /// it to resubscribe to daemon notifications without relying on a one-shot ServerConnected event, which
    /// only fires on the very first ServerConnected notice — not on full-restart-driven reconnects.</summary>
    event EventHandler? Connected;
    /// <summary>Fired on EVERY disconnect (detach / tray Stop / caller reconnect) with a one-line diagnostic
    /// reason. Subscribers (MainWindow) use it to reconcile the GUI's UI/analyzer state with the actual
    /// connection — the safety net that prevents a "GUI connected but no devices" desynchronization when the
    /// disconnect path bypasses the normal handlers. Semantically distinct from `IsConnected` / `Connected`.</summary>
    event EventHandler<string>? Disconnected;
    /// <summary>Raised when the daemon announces a service-mode change (`mode_changed`). The GUI
    /// re-syncs its mode pick/label from `CurrentMode` — the authoritative eusb service mode —
    /// rather than its own possibly-stale intent.</summary>
    event EventHandler? ModeChanged;

    Task StartAsync(CancellationToken ct = default);
}
