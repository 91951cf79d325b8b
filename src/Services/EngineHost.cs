/*
 * Loads the native core library into the GUI process and drives its start, stop, status and
 * version exports. TryStart runs under _lock. It first makes sure a core dll exists on disk,
 * extracting the embedded one if needed, then installs a resolver that picks the first loadable
 * candidate path and redirects native logs once. It then starts the engine with --daemon and
 * checks that it is still alive after a short pause. HostedThisProcess records success and gates
 * IsRunning and StopAndWait, so both do nothing unless this process started the engine. Failures
 * come back as error text, not exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Fennefen.Gui.Services;

// Hosts the native core engine inside the GUI process.
public static class EngineHost
{
    private const string CoreLibrary = "fennefen-core";
    private const string CoreDllName = "fennefen-core.dll";

    private static readonly object _lock = new();
    /// <summary>
    /// Keeps the import resolver from being registered twice for the assembly; TryStart reads and
    /// sets it under _lock.
    /// </summary>
    private static bool _resolverHooked;
    /// <summary>
    /// NativeRedirectLogs is called at most once per process, on the first start attempt that
    /// reaches it.
    /// </summary>
    private static bool _logsRedirected;

    [DllImport(CoreLibrary, EntryPoint = "nio_engine_start", CallingConvention = CallingConvention.Cdecl)]
    private static extern int NativeStart(int argc, string[] argv);

    [DllImport(CoreLibrary, EntryPoint = "nio_engine_stop", CallingConvention = CallingConvention.Cdecl)]
    private static extern int NativeStop(int timeoutMs, out int exitCode);

    [DllImport(CoreLibrary, EntryPoint = "nio_engine_running", CallingConvention = CallingConvention.Cdecl)]
    private static extern int NativeRunning();

    [DllImport(CoreLibrary, EntryPoint = "nio_engine_version", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint NativeVersion();

    [DllImport(CoreLibrary, EntryPoint = "nio_engine_redirect_logs", CallingConvention = CallingConvention.Cdecl)]
    private static extern int NativeRedirectLogs();

    /// <summary>
    /// The resolver sets this to the candidate it loaded; it stays empty until the first native
    /// call triggers resolution.
    /// </summary>
    public static string DllPath { get; private set; } = "";

    public static bool HostedThisProcess { get; private set; }

    public static bool HostingEnabled() => !KillSwitchSet();

    public static bool KillSwitchSet()
    {
        string? value = Environment.GetEnvironmentVariable("FENNEFEN_NO_INPROC");
        if (string.IsNullOrEmpty(value)) return false;
        // Only "1", "true" or "yes" disable hosting, and the two words match in any case; "0",
        // "on" or any other value leaves hosting enabled.
        return value == "1"
            || value.Equals("true", StringComparison.OrdinalIgnoreCase)
            || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
    }

    public static string[] CandidatePaths()
    {
        // The order is the search priority: FENNEFEN_CORE_DLL when set, then the GUI's own
        // directory, then the USBip and fennefen folders under Program Files.
        var paths = new List<string>();
        string? overridePath = Environment.GetEnvironmentVariable("FENNEFEN_CORE_DLL");
        if (!string.IsNullOrEmpty(overridePath)) paths.Add(overridePath);
        paths.Add(Path.Combine(AppContext.BaseDirectory, CoreDllName));
        paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "USBip", CoreDllName));
        paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "fennefen", CoreDllName));
        return paths.ToArray();
    }

    // Extracts the embedded core dll next to the GUI when no candidate exists.
    public static void EnsureCoreDllPresent()
    {
        try
        {
            foreach (var candidate in CandidatePaths())
            {
                // Any existing candidate is enough, even if it is not the one in the base
                // directory.
                if (File.Exists(candidate)) return;
            }
            if (!AppInstaller.HasEmbeddedPayload()) return;
            string target = Path.Combine(AppContext.BaseDirectory, CoreDllName);
            // Writes to the base-directory candidate, so the resolver finds it in second place.
            AppInstaller.ExtractResourceTo(CoreDllName, target);
            Logger.Log("EngineHost: extracted core dll next to gui ({0})", target);
        }
        catch (Exception x)
        {
            // An extraction failure is only logged; TryStart goes on and reports
            // DllNotFoundException if no dll can be loaded.
            Logger.Log("EngineHost: core dll self-extract skipped ({0})", x.Message);
        }
    }

    private static void HookResolver()
    {
        if (_resolverHooked) return;
        _resolverHooked = true;
        NativeLibrary.SetDllImportResolver(typeof(EngineHost).Assembly, (libraryName, _, _) =>
        {
            // Returning IntPtr.Zero lets the runtime fall back to its default probing, both for
            // this library and for any other.
            if (libraryName != CoreLibrary) return IntPtr.Zero;
            foreach (var candidate in CandidatePaths())
            {
                // A file that exists but fails to load is skipped, and the next candidate is
                // tried.
                if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out var handle))
                {
                    DllPath = candidate;
                    return handle;
                }
            }
            return IntPtr.Zero;
        });
    }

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
                // Runs before HookResolver so that an extracted dll is already on disk when the
                // first native call resolves the library.
                EnsureCoreDllPresent();
                HookResolver();
                if (!_logsRedirected)
                {
                    // This is the first P/Invoke call, so library resolution and any
                    // DllNotFoundException happen here.
                    NativeRedirectLogs();
                    _logsRedirected = true;
                }
                string[] args = { "--daemon" };
                int rc = NativeStart(args.Length, args);
                if (rc != 0)
                {
                    error = $"nio_engine_start rc={rc}";
                    return false;
                }
                // Waits 300 ms so that an engine which quits right after starting is caught by the
                // running check below.
                Thread.Sleep(300);
                if (NativeRunning() == 0)
                {
                    int exitCode = 0;
                    // A stop with a zero timeout collects the exit code of the engine that already
                    // quit; if that call fails, exitCode stays 0.
                    try { NativeStop(0, out exitCode); } catch { }
                    error = $"engine exited immediately after start (rc={exitCode})";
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
            catch (EntryPointNotFoundException x)
            {
                // An EntryPointNotFoundException means the loaded dll lacks one of the exports
                // declared above.
                error = "fennefen-core.dll too old (" + x.Message + ")";
                return false;
            }
            catch (Exception x)
            {
                error = "engine start failed: " + x.Message;
                return false;
            }
        }
    }

    public static bool IsRunning()
    {
        if (!HostedThisProcess) return false;
        try
        {
            return NativeRunning() != 0;
        }
        catch
        {
            return false;
        }
    }

    public static bool StopAndWait(int timeoutMs)
    {
        if (!HostedThisProcess) return true;
        lock (_lock)
        {
            try
            {
                int rc = NativeStop(timeoutMs, out int exitCode);
                // A nonzero result is logged as the wait outcome and reported as false, leaving
                // the next step to the caller.
                if (rc == 0)
                {
                    Logger.Log("EngineHost: engine stopped (rc={0})", exitCode);
                    return true;
                }
                Logger.Log("EngineHost: engine stop wait={0} after {1}ms", rc, timeoutMs);
                return false;
            }
            catch (Exception x)
            {
                Logger.LogException("EngineHost.StopAndWait", x);
                return false;
            }
        }
    }

    public static string Version()
    {
        try
        {
            nint ptr = NativeVersion();
            // The returned pointer is read as a null-terminated ANSI string; a null pointer or any
            // failure gives an empty string.
            return ptr != IntPtr.Zero ? Marshal.PtrToStringAnsi(ptr) ?? "" : "";
        }
        catch
        {
            return "";
        }
    }
}
