/*
 * Appends timestamped lines to gui.log under the user's ApplicationData folder and initializes
 * itself on the first Log call. Init builds the path, rotates the old file and then writes a start
 * header. If Init fails, _path stays null, logging does nothing, and later calls retry Init. All
 * file writes happen under _lock.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;

namespace Fennefen.Gui.Services;

// Thread-safe file logger writing to %AppData%\nioeusb\gui.log; the file is
// rotated once at startup when it has grown past 1 MiB.
public static class Logger
{
    private static readonly object _lock = new();
    private static string? _path;
    private static bool _initialized;

    public static string? Path => _path;

    public static void Init()
    {
        lock (_lock)
        {
            if (_initialized) return;
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Returning here leaves _initialized false, so every later Log call retries Init.
                if (string.IsNullOrEmpty(appData)) return;
                string dir = System.IO.Path.Combine(appData, "fennefen");
                Directory.CreateDirectory(dir);
                _path = System.IO.Path.Combine(dir, "gui.log");
                Rotate();
                var name = typeof(Logger).Assembly.GetName();
                string header = $"\n=== fennefen-gui started {DateTime.Now:yyyy-MM-dd HH:mm:ss} " +
                    $"v{name.Version} pid={Environment.ProcessId} ===\n";
                File.AppendAllText(_path, header);
                _initialized = true;
            }
            catch
            {
                // Clearing the path makes Log drop its messages until a later Init succeeds.
                _path = null;
            }
        }
    }

    public static void Log(string message)
    {
        if (!_initialized) Init();
        if (_path == null) return;
        // The thread id is padded to two characters, for example "[t 7]".
        string line = $"{DateTime.Now:HH:mm:ss.fff} [t{System.Threading.Thread.CurrentThread.ManagedThreadId,2}] {message}\n";
        lock (_lock)
        {
            try { File.AppendAllText(_path!, line); } catch { /* logging must never crash anything */ }
        }
    }
    public static void Log(string format, params object?[] args)
    {
        // A malformed format string or argument mismatch loses only this one message.
        try { Log(string.Format(format, args)); }
        catch { /* never let a bad format string break the app */ }
    }

    public static void LogException(string where, Exception x)
    {
        Log("{0}: {1}: {2}", where, x.GetType().Name, x.Message);
        string? st = x.StackTrace;
        if (st != null)
        {
            // Splits into at most 11 pieces so that only the first 10 stack lines are logged; the
            // last piece holds the remainder and is skipped.
            var lines = st.Split('\n', 11);
            for (int i = 0; i < Math.Min(lines.Length, 10); i++) Log("    {0}", lines[i].TrimEnd());
        }
    }

    private static void Rotate()
    {
        if (_path == null) return;
        try
        {
            var info = new FileInfo(_path);
            // Rotation happens only at startup and only at 1 MiB or more; one older copy is kept
            // as gui.log.1, replacing any earlier one.
            if (!info.Exists || info.Length < 1024 * 1024) return;
            string previous = _path + ".1";
            if (File.Exists(previous)) File.Delete(previous);
            File.Move(_path, previous);
        }
        catch { /* rotation is best effort */ }
    }
}
