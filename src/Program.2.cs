/*
 * Entry point that runs one-shot installer commands, then allows one GUI per user session: a named
 * mutex decides whether this process is the first, a later launch sends a short ping over a
 * per-user named pipe and exits, and the first instance listens on that pipe and brings its window
 * forward. Installer flags are handled before the mutex, and the listener only starts after
 * ownership is confirmed.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Fennefen.Gui.Services;

namespace Fennefen.Gui;

internal static class Program
{
    /// <summary>User-specific named pipe name (no collision between Windows accounts).</summary>
    private static string SingletonPipeName()
    {
        try
        {
            // The account SID makes the name unique per Windows account; a null or empty SID falls
            // through to the user-name form.
            var sid = WindowsIdentity.GetCurrent().User?.Value;
            if (!string.IsNullOrEmpty(sid))
                return $"fennefen-gui-{sid}";
        }
        catch { /* non-Windows / restricted — fall back to username */ }

        return $"fennefen-gui-{Environment.UserName}";
    }

    /// <summary>Per-user GUI instance lock, in the session-local namespace.</summary>
    private static string SingletonMutexName() => $"Local\\fennefen-gui-singleton-{SingletonPipeName()}";

    [STAThread]
    public static void Main(string[] args)
    {
        Logger.Init();
        Logger.Log("Main: argv = [{0}]", string.Join(", ", args));

        // One-shot installer commands: run and exit before the single-instance check.
        foreach (var a in args)
        {
            // Arguments are checked in order and the first recognised flag ends the process with
            // that installer's exit code, so any later flags are never seen.
            var appCmd = a switch
            {
                "--install" => "install",
                "--uninstall" => "uninstall",
                "--app-status" => "status",
                "--setup-driver" => "setup-driver",
                _ => null
            };
            if (appCmd != null) Environment.Exit(AppInstaller.Run(appCmd));

            var drvCmd = a switch
            {
                "--install-drivers" => "install",
                "--uninstall-drivers" => "uninstall",
                "--driver-status" => "status",
                _ => null
            };
            if (drvCmd != null) Environment.Exit(DriverInstaller.Run(drvCmd));
        }

        // Created before Avalonia starts and held for the whole process life;
        // released at the end of Main.
        Mutex? singleton = null;
        var firstInstance = false;
        try
        {
            // With initiallyOwned true, firstInstance comes back false when another process
            // already created this name. If creation throws, singleton stays null and this process
            // carries on as the first instance.
            singleton = new Mutex(initiallyOwned: true, SingletonMutexName(), out firstInstance);
        }
        catch (Exception ex)
        {
            Logger.LogException("Singleton: mutex create", ex);
        }

        if (singleton is not null && !firstInstance)
        {
            Logger.Log("Singleton: another instance is running, sending show-ping");

            try
            {
                using var pipe = new NamedPipeClientStream(".", SingletonPipeName(), PipeDirection.Out);
                // Waits at most 1500 ms for the first instance's listener; a timeout is only
                // logged and this launch still exits.
                pipe.Connect(1500);
                // The listener does not check the content, so any bytes it receives trigger the
                // show.
                var ping = System.Text.Encoding.UTF8.GetBytes("show\n");
                pipe.Write(ping, 0, ping.Length);
                pipe.Flush();
            }
            catch (Exception ex)
            {
                Logger.LogException("Singleton: show-ping send", ex);
            }

            Logger.Log("Main: exiting (secondary instance)");
            return;
        }

        // This instance is the only GUI: it listens for show-pings.
        StartSingletonListener();

        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            if (e.ExceptionObject is Exception ex) Logger.LogException("UnhandledException", ex);
            else Logger.Log("UnhandledException: {0}", e.ExceptionObject);
        };

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            Logger.Log("Main: clean exit");
        }
        catch (Exception ex)
        {
            Logger.LogException("Main", ex);
            throw;
        }
        finally
        {
            // The mutex is held until Avalonia's lifetime returns, so launches made while the GUI
            // runs, even with the window hidden, are redirected.
            singleton?.ReleaseMutex();
            singleton?.Dispose();
        }
    }

    /// <summary>
    /// Always-on listener: a second launch writes a line to the pipe → the (possibly
    /// hidden) main window is brought to the front.
    /// </summary>
    private static void StartSingletonListener()
    {
        var pipeName = SingletonPipeName();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    // A single server instance accepts one client at a time. After each ping the
                    // pipe is disposed and a fresh server is created on the next loop pass.
                    using var pipe = new NamedPipeServerStream(
                        pipeName,
                        PipeDirection.In,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous);
                    await pipe.WaitForConnectionAsync();
                    var buf = new byte[64];
                    // One read of up to 64 bytes is enough for the ping; anything longer is
                    // ignored.
                    var read = await pipe.ReadAsync(buf, 0, buf.Length);
                    var msg = read > 0 ? System.Text.Encoding.UTF8.GetString(buf, 0, read).Trim() : "";
                    Logger.Log("Singleton: ping received ({0} bytes): '{1}'", read, msg);
                    // Called from a thread-pool thread; the window work itself is posted to the UI
                    // thread.
                    App.ShowMainWindowFromTray();
                }
                catch (Exception ex)
                {
                    Logger.LogException("Singleton: listener", ex);
                    // The pause keeps a pipe that keeps failing from spinning the loop at full
                    // speed.
                    await Task.Delay(500);
                }
            }
        });
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
