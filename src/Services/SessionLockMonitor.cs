using System.Runtime.InteropServices;
using Avalonia.Controls;

namespace Fennefen.Gui.Services;

/// <summary>
/// Raises Locked / Unlocked / Disconnected / Reconnected from the Windows
/// session notifications (WM_WTSSESSION_CHANGE) of the given window. Where
/// those calls are not there (not Windows) it raises nothing.
/// </summary>
public sealed class SessionLockMonitor : IDisposable
{
    private const uint WM_WTSSESSION_CHANGE = 0x02B1;
    private const int WTS_CONSOLE_CONNECT = 1;
    private const int WTS_CONSOLE_DISCONNECT = 2;
    private const int WTS_REMOTE_CONNECT = 3;
    private const int WTS_REMOTE_DISCONNECT = 4;
    private const int WTS_SESSION_LOCK = 7;
    private const int WTS_SESSION_UNLOCK = 8;
    private const int NOTIFY_FOR_THIS_SESSION = 0;
    private const int WTS_CURRENT_SESSION = -1;
    private const int WTSConnectState = 8;
    private const int WTSActive = 0;

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int dwFlags);

    [DllImport("wtsapi32.dll")]
    private static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, int infoClass,
        out IntPtr buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    public event Action? Locked;
    public event Action? Unlocked;
    public event Action? Disconnected;
    public event Action? Reconnected;

    private readonly Window _window;
    private readonly IntPtr _hwnd;
    private readonly Win32Properties.CustomWndProcHookCallback? _hook;

    public SessionLockMonitor(Window window)
    {
        _window = window;
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            _hwnd = window.TryGetPlatformHandle()?.Handle ?? IntPtr.Zero;
            if (_hwnd == IntPtr.Zero || !WTSRegisterSessionNotification(_hwnd, NOTIFY_FOR_THIS_SESSION))
            {
                Logger.Log("SessionLockMonitor: session notifications not registered");
                _hwnd = IntPtr.Zero;
                return;
            }
            _hook = WndProc;
            Win32Properties.AddWndProcHookCallback(window, _hook);
        }
        catch (Exception ex)
        {
            Logger.LogException("SessionLockMonitor", ex);
            _hwnd = IntPtr.Zero;
        }
    }

    private IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_WTSSESSION_CHANGE) return IntPtr.Zero;
        switch (wParam.ToInt32())
        {
            case WTS_SESSION_LOCK: Locked?.Invoke(); break;
            case WTS_SESSION_UNLOCK: Unlocked?.Invoke(); break;
            case WTS_CONSOLE_DISCONNECT:
            case WTS_REMOTE_DISCONNECT: Disconnected?.Invoke(); break;
            case WTS_CONSOLE_CONNECT:
            case WTS_REMOTE_CONNECT: Reconnected?.Invoke(); break;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// True while this process's session is the active (connected) one; true
    /// where the session state cannot be read.
    /// </summary>
    public static bool IsSessionLive()
    {
        if (!OperatingSystem.IsWindows()) return true;
        try
        {
            if (!WTSQuerySessionInformation(IntPtr.Zero, WTS_CURRENT_SESSION, WTSConnectState, out var buf, out _))
                return true;
            try { return Marshal.ReadInt32(buf) == WTSActive; }
            finally { WTSFreeMemory(buf); }
        }
        catch (Exception ex)
        {
            Logger.LogException("IsSessionLive", ex);
            return true;
        }
    }

    public void Dispose()
    {
        if (_hwnd == IntPtr.Zero) return;
        try
        {
            if (_hook is not null) Win32Properties.RemoveWndProcHookCallback(_window, _hook);
            WTSUnRegisterSessionNotification(_hwnd);
        }
        catch (Exception ex) { Logger.LogException("SessionLockMonitor.Dispose", ex); }
    }
}
