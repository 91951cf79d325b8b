using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;

namespace Fennefen.Gui.Services;

/// <summary>One event off the daemon's subscribe stream.</summary>
public sealed record DaemonEvent(string Name, JsonElement Payload);

/// <summary>
/// An attached device: the server it comes from and its bus id.
/// </summary>
public sealed record DaemonAttachment(string Server, string Busid);

/// <summary>
/// In-process engine host: loads fennefen-core.dll into THIS process and runs the engine there.
/// </summary>
public static class EngineHost
{
    // -- native bridge --------------

    [DllImport("fennefen-core", EntryPoint = "nio_engine_start", CallingConvention = CallingConvention.Cdecl)]
    private static extern int NativeStart(int argc, string[] argv);

    [DllImport("fennefen-core", EntryPoint = "nio_engine_stop", CallingConvention = CallingConvention.Cdecl)]
    private static extern int NativeStop(int waitMs, out int rc);

    [DllImport("fennefen-core", EntryPoint = "nio_engine_running", CallingConvention = CallingConvention.Cdecl)]
    private static extern int NativeRunning();

    [DllImport("fennefen-core", EntryPoint = "nio_engine_version", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr NativeVersion();

    [DllImport("fennefen-core", EntryPoint = "nio_engine_redirect_logs", CallingConvention = CallingConvention.Cdecl)]
    private static extern int NativeRedirectLogs();

    private static readonly object _lock = new();
    private static bool _resolverHooked;
    private static bool _logsRedirected;

    /// <summary>True once this process actually started the engine.</summary>
    public static bool HostedThisProcess { get; private set; }

    /// <summary>Resolved path of the dll in use (for the diagnostics dump); "" when none was found.</summary>
    public static string DllPath { get; private set; } = "";

    public static bool HostingEnabled() => !KillSwitchSet();

    /// <summary>True when the env kill-switch is set (separate from a missing dll, for clearer UX).</summary>
    public static bool KillSwitchSet()
    {
        var e = Environment.GetEnvironmentVariable("FENNEFEN_NO_INPROC");
        if (string.IsNullOrEmpty(e))
        {
            return false;
        }

        return e == "1" ||
               e.Equals("true", StringComparison.OrdinalIgnoreCase) ||
               e.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Where we look for the dll: env override first (dev aid), then next to exe, then Program Files.</summary>
    public static string[] CandidatePaths()
    {
        string name = "fennefen-core.dll";

        var paths = new List<string>();
        var env = Environment.GetEnvironmentVariable("FENNEFEN_CORE_DLL");
        if (!string.IsNullOrEmpty(env))
        {
            paths.Add(env);
        }

        paths.Add(Path.Combine(AppContext.BaseDirectory, name));
        paths.Add(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "USBip", name));
        paths.Add(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "fennefen", name));
        return paths.ToArray();
    }

    /// <summary>
    /// Restores the packaged engine library next to the running GUI when no candidate path has it.
    /// Quiet no-op when a dll is already present or nothing is embedded.
    /// </summary>
    public static void EnsureCoreDllPresent()
    {
        try
        {
            foreach (var p in CandidatePaths())
            {
                if (File.Exists(p))
                {
                    return;
                }
            }

            if (!AppInstaller.HasEmbeddedPayload())
            {
                return;
            }

            // Put the payload next to the exe so the usual resolver path finds it.
            string target = Path.Combine(AppContext.BaseDirectory, "fennefen-core.dll");
            AppInstaller.ExtractResourceTo("fennefen-core.dll", target);
            Logger.Log("EngineHost: extracted core dll next to gui ({0})", target);
        }
        catch (Exception e)
        {
            // Best effort; callers fall back to their own not-found handling.
            Logger.Log("EngineHost: core dll self-extract skipped ({0})", e.Message);
        }
    }

    /// <summary>
    /// Resolver: OUR name via CandidatePaths; anything else → default resolution.
    /// </summary>
    private static void HookResolver()
    {
        if (_resolverHooked)
        {
            return;
        }

        _resolverHooked = true;

        NativeLibrary.SetDllImportResolver(typeof(EngineHost).Assembly, (libraryName, _, _) =>
        {
            if (libraryName != "fennefen-core")
            {
                return IntPtr.Zero;
            }

            foreach (var p in CandidatePaths())
            {
                if (!File.Exists(p) || !NativeLibrary.TryLoad(p, out IntPtr h))
                {
                    continue;
                }

                DllPath = p;
                return h;
            }

            return IntPtr.Zero;
        });
    }

    /// <summary>
    /// Load the engine dll in this process and start the engine; false with an error message on failure.
    /// </summary>
    public static bool TryStart(out string? error)
    {
        error = null;

        if (!HostingEnabled())
        {
            error = "in-process hosting disabled (platform or FENNEFEN_NO_INPROC)";
            return false;
        }

        lock (_lock)
        {
            try
            {
                EnsureCoreDllPresent();
                HookResolver();

                // Redirect the engine's logs once.
                if (!_logsRedirected)
                {
                    NativeRedirectLogs();
                    _logsRedirected = true;
                }

                string[] argv = { "--daemon" };
                int rc = NativeStart(argv.Length, argv);
                if (rc != 0)
                {
                    error = $"nio_engine_start rc={rc}";
                    return false;
                }

                // Give early failures a moment to surface.
                Thread.Sleep(300);
                if (NativeRunning() == 0)
                {
                    int child = 0;
                    try
                    {
                        NativeStop(0, out child);
                    }
                    catch
                    {
                        // stop failure is superseded by the already-exited error
                    }

                    error = $"engine exited immediately after start (rc={child})";
                    return false;
                }

                HostedThisProcess = true;
                Logger.Log("EngineHost: engine started in-process (dll={0}, version={1})", DllPath, Version());
                return true;
            }
            catch (DllNotFoundException)
            {
                error = "fennefen-core.dll not found. Looked in: " + string.Join(" ; ", CandidatePaths());
                return false;
            }
            catch (EntryPointNotFoundException e)
            {
                error = "fennefen-core.dll too old (" + e.Message + ")";
                return false;
            }
            catch (Exception e)
            {
                error = "engine start failed: " + e.Message;
                return false;
            }
        }
    }

    /// <summary>True while the hosted engine loop is still running.</summary>
    public static bool IsRunning()
    {
        if (!HostedThisProcess)
        {
            return false;
        }

        try
        {
            return NativeRunning() != 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Stops the hosted engine, waiting up to <paramref name="timeoutMs"/>; false when it
    /// did not stop in time or the stop failed.
    /// </summary>
    public static bool StopAndWait(int timeoutMs)
    {
        if (!HostedThisProcess)
        {
            return true;
        }

        lock (_lock)
        {
            try
            {
                int rc2;
                int rc = NativeStop(timeoutMs, out rc2);
                if (rc == 0)
                {
                    Logger.Log("EngineHost: engine stopped (rc={0})", rc2);
                    return true;
                }

                Logger.Log(
                    "EngineHost: engine stop wait={0} after {1}ms",
                    rc,
                    timeoutMs);

                return false;
            }
            catch (Exception ex)
            {
                Logger.LogException("EngineHost.StopAndWait", ex);

                return false;
            }
        }
    }

    /// <summary>Engine version string, or "" if unavailable.</summary>
    public static string Version()
    {
        try
        {
            IntPtr p = NativeVersion();
            return p != IntPtr.Zero ? Marshal.PtrToStringAnsi(p) ?? "" : "";
        }
        catch
        {
            return "";
        }
    }
}
