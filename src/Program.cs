/*
 * Entry point that runs one-shot command-line modes, enforces one GUI per user, and otherwise
 * starts Avalonia. Autostart modes exit before the logger starts; installer and driver verbs exit
 * after logging starts but before the singleton check, so they still run while a GUI is open. A
 * second launch finds the named mutex taken, sends a "show" ping over a per-user named pipe and
 * returns; the first instance's listener then calls App.ShowMainWindowFromTray. The mutex is held
 * for the whole Avalonia run and released in the finally block on the main thread.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Fennefen.Gui.Services;

namespace Fennefen.Gui;

internal static class Program
{
    /// <summary>Per-Windows-user mutex name so Terminal Services / domain
    /// machines don't see a single mutex blocking everyone after the first login.
    /// Shared between Main (main instance name claim) and StartSingletonListener
    /// (named pipe on a second launch) so the two namespaces always agree.</summary>
    private static string SingletonPipeName()
    {
        // The user's SID is preferred; the user name is used when the SID is empty or the identity
        // lookup throws.
        try
        {
            var sid = WindowsIdentity.GetCurrent().User?.Value;
            if (!string.IsNullOrEmpty(sid)) return "fennefen-gui-" + sid;
        }
        catch { /* fall back to the generic name below */ }
        return "fennefen-gui-" + Environment.UserName;
    }

    /// <summary>
    /// The "Local\" prefix keeps the mutex in the current session's namespace, and the user part
    /// makes it per user.
    /// </summary>
    private static string SingletonMutexName() => "Local\\fennefen-gui-singleton-" + SingletonPipeName();

    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Lightweight one-shot modes run before singleton + logger.
        // --initialize-user and --restore-user-autostart exit with 0 on
        // success and 1 on failure.
        if (Array.IndexOf(args, "--initialize-user") >= 0)
        { Environment.Exit(LogonAutostart.InitializeUser() ? 0 : 1); }
        // Checked after --initialize-user, so if both flags are given only --initialize-user runs.
        if (Array.IndexOf(args, "--restore-user-autostart") >= 0)
        { Environment.Exit(LogonAutostart.RestoreAfterUpgrade() ? 0 : 1); }

        Logger.Init();
        Logger.Log("Main: argv = [{0}]", string.Join(", ", args));

        // App install/uninstall modes and driver modes are dispatched
        // through the GUI executable and exit with the installer's result.
        foreach (var arg in args)
        {
            // Arguments are scanned in order and the first recognized verb exits the process with
            // the installer's return code; for each argument the app verbs are tried before the
            // driver verbs.
            var appVerb = arg switch
            {
                "--install"     => "install",
                "--uninstall"   => "uninstall",
                "--app-status"  => "status",
                "--setup-driver" => "setup-driver",
                _ => null
            };
            if (appVerb is not null)
                Environment.Exit(AppInstaller.Run(appVerb));

            var drvVerb = arg switch
            {
                "--install-drivers"   => "install",
                "--uninstall-drivers" => "uninstall",
                "--driver-status"     => "status",
                _ => null
            };
            if (drvVerb is not null)
                Environment.Exit(DriverInstaller.Run(drvVerb));
        }

        // --- singleton --------------------------------------------------------
        // Match by mutex name rather than process name.
        System.Threading.Mutex? mutex = null;
        // If the constructor throws, mutex stays null and this instance carries on as the only
        // one.
        bool created = false;
        try
        {
            mutex = new System.Threading.Mutex(initiallyOwned: true,
                                               SingletonMutexName(),
                                               out created);
        }
        catch (Exception ex)
        {
            // Some Windows configurations disallow mutexes entirely (very rare on
            // modern desktops). Swallow and proceed as if singleton was acquired.
            Logger.LogException("Singleton: mutex create", ex);
        }

        if (mutex is not null && !created)
        {
            // Someone else holds it — try to show their window, then exit silently.
            Logger.Log("Singleton: another instance is running, sending show-ping");
            try
            {
                // Waits up to 1500 ms for the running instance's listener; on timeout the
                // exception is logged and this launch still exits.
                using var client = new NamedPipeClientStream(".", SingletonPipeName(),
                                                             PipeDirection.Out);
                client.Connect(timeout: 1500);
                // The listener shows the window on any connection, whatever text arrives.
                var ping = Encoding.UTF8.GetBytes("show\n");
                client.Write(ping, 0, ping.Length);
                client.Flush();
            }
            catch (Exception ex)
            {
                Logger.LogException("Singleton: show-ping send", ex);
            }
            Logger.Log("Main: exiting (secondary instance)");
            // Returns without starting Avalonia or the listener.
            return;
        }

        // We own the mutex — spin up the pipe listener so subsequent launches
        // can reach us.
        StartSingletonListener();

        // Only logs; the process's handling of the exception is unchanged.
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            if (e.ExceptionObject is Exception ex)
                Logger.LogException("UnhandledException", ex);
            else
                Logger.Log("UnhandledException: {0}", e.ExceptionObject);
        };
        try
        {
            // Blocks until the desktop lifetime shuts down.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            Logger.Log("Main: clean exit");
        }
        catch (Exception ex)
        {
            Logger.LogException("Main", ex);
            // Rethrown after logging so the process still fails.
            throw;
        }
        finally
        {
            // Runs on the main thread that acquired the mutex, which ReleaseMutex requires; when
            // creation failed, mutex is null and this is skipped.
            mutex?.ReleaseMutex();
            mutex?.Dispose();
        }
    }

    /// <summary>Minimal local IPC so a second launch doesn't fail with
    /// an obscure "cannot connect to daemon" toast — instead the running window
    /// comes to front.</summary>
    private static void StartSingletonListener()
    {
        var pipeName = SingletonPipeName();
        _ = Task.Run(async () =>
        {
            // Each iteration serves one connection with a fresh server stream; with one server
            // instance allowed, a new one must be made after each client.
            while (true)
            {
                try
                {
                    // Pipe security: default. Owner = current user, restricted by
                    // the standard ACL. Cross-session or cross-user clients can't
                    // even connect, which is fine — each user has their own GUI.
                    using var pipe = new NamedPipeServerStream(
                        pipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync();
                    // A single read of up to 64 bytes; a zero-byte read still shows the window.
                    var buf = new byte[64];
                    int n = await pipe.ReadAsync(buf, 0, buf.Length);
                    var msg = n > 0 ? Encoding.UTF8.GetString(buf, 0, n).Trim() : "";
                    Logger.Log("Singleton: ping received ({0} bytes): '{1}'", n, msg);
                    // Second-instance launch handed off via pipe — restore & focus.
                    // Same restore path as the tray.
                    App.ShowMainWindowFromTray();
                }
                catch (Exception ex)
                {
                    // Failures are logged and the loop keeps going, so the listener runs for the
                    // life of the process.
                    Logger.LogException("Singleton: listener", ex);
                    // Brief wait before retrying — avoid a hot loop if the pipe
                    // server gets into a pathological state.
                    await Task.Delay(500);
                }
            }
        });
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
