using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Fennefen.Gui.Services;

/// <summary>
/// Single source of truth for "is the daemon there / alive?". Owns the
/// named-pipe connection, the connect retries and the engine start-up
/// (in-process host or spawned daemon binary).
/// </summary>
public sealed class DaemonClient : IDaemonClient, IDisposable
{
    /// <summary>
    /// Upper bound for a single request/reply round trip.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(120);

    // Diagnostic snapshot so the offline banner can show the user exactly
    // where StartAsync's attempts went.
    public string DiagnosticStatus { get; private set; } = "Not started";
    public string PipeName { get; private set; } = "";
    public string LastSpawnPath { get; private set; } = "";
    public string LastSpawnError { get; private set; } = "";
    public bool IsConnected { get; private set; }

    // Engine-control state. UserExplicitStop is cleared whenever the
    // connection is (re)requested. SessionAway keeps StartAsync from
    // bringing the engine up while the desktop is locked.
    public bool UserExplicitStop { get; set; }
    public bool SessionAway { get; set; }
    // Set by App while a staged driver switch waits for its reboot (or has
    // failed): StartAsync then only connects, it neither hosts the engine
    // nor spawns the daemon.
    public static bool HoldForDriverSwitch { get; set; }
    // True when the config has [daemon] mode = service: the daemon runs as the
    // fennefen-daemon service and this GUI is a client. Set in StartAsyncImpl
    // before any probe.
    public bool IsServiceMode { get; private set; }
    public event EventHandler? StatusChanged;
    // Event-reading surface. The named-pipe reader writes
    // {"event": "..."} lines here.
    public ChannelReader<DaemonEvent> Events => _events.Reader;

    public event EventHandler? Connected;
    public event EventHandler<string?>? Disconnected;
    public event EventHandler? ModeChanged;

    private readonly ConfigManager _config;
    private NamedPipeClientStream? _pipe;
    private CancellationTokenSource? _readerCts;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly Dictionary<long, TaskCompletionSource<JsonDocument>> _pending = new();
    private readonly Channel<DaemonEvent> _events = Channel.CreateUnbounded<DaemonEvent>();
    private long _nextId = 1;
    // Bumped per connection. A late ReaderLoopAsync from the old connection
    // must not fire Disconnected against a newer one.
    private long _generation;
    private bool _disposed;
    // Service-probe state surfaced by ServiceMissing / DaemonNotRunning.
    private bool _serviceMissing;

    private bool _daemonNotRunning;
    // Time of the last engine start attempt; used for the spawn back-off.
    private DateTime? _lastSpawnAttempt;
    // Guards against two overlapping StartAsync runs (e.g. MainWindow's 5s
    // monitor tick + its reconnect loop) racing EngineHost.TryStart into a
    // Host_EngineInit_DoubleInit. Interlocked: CAS to 1 on entry, 0 on exit.
    private int _starting;

    public DaemonClient(ConfigManager config)
    {
        _config = config;
    }

    // -- Error reporting ----------------------------------------------------

    private void SetStatus(string s, string? detail = null)
    {
        DiagnosticStatus = s;
        Trace.WriteLine($"[daemon-client] {detail ?? s}");
        try { StatusChanged?.Invoke(this, EventArgs.Empty); } catch { }
    }

    private bool ServiceMissing
    {
        set => _serviceMissing = value;
    }

    private bool DaemonNotRunning
    {
        set => _daemonNotRunning = value;
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        Logger.Log("StartAsync: enter (IsConnected={0})", IsConnected);
        if (IsConnected) return;           // no-op for repeated callers

        // The user has (re)asked for the connection — clear any
        // pending "I stopped this deliberately" flag and proceed to
        // try to reconnect.
        UserExplicitStop = false;

        // Serialize concurrent callers (MainWindow's 5s monitor tick vs its
        // reconnect loop race this otherwise: both see !IsConnected and both
        // call TryStart, so the daemon hits Host_EngineInit_DoubleInit and
        // exits). The second caller simply returns; the first owns reconnect.
        if (Interlocked.CompareExchange(ref _starting, 1, 0) != 0)
        {
            Logger.Log("StartAsync: another StartAsync already in flight, deferring");
            return;
        }
        try
        {
            await StartAsyncImpl(ct);
        }
        finally
        {
            Interlocked.Exchange(ref _starting, 0);
        }
    }

    // Pure parse of config.ini's [daemon] section for "mode = service".
    public static bool ParseIsServiceMode(IEnumerable<string> lines)
    {
        string section = "";
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";")) continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant();
                continue;
            }
            if (section != "daemon") continue;
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            if (line.Substring(0, eq).Trim().ToLowerInvariant() != "mode") continue;
            string value = line.Substring(eq + 1);
            int c = value.IndexOfAny(new char[] { '#', ';' });
            if (c >= 0) value = value.Substring(0, c);
            return value.Trim().ToLowerInvariant() == "service";
        }
        return false;
    }

    private async Task StartAsyncImpl(CancellationToken ct)
    {
        ServiceMissing = false;
        DaemonNotRunning = false;

        // Test-fixture hook. When FENNEFEN_PIPE_OVERRIDE is set the GUI
        // skips its mode detection and daemon spawn entirely — it just
        // connects to the named pipe the test harness already spawned
        // its own daemon on.
        string? override_ = Environment.GetEnvironmentVariable("FENNEFEN_PIPE_OVERRIDE");
        if (!string.IsNullOrEmpty(override_))
        {
            PipeName = override_;
            IsServiceMode = false;
            try { ModeChanged?.Invoke(this, EventArgs.Empty); } catch { }
            Logger.Log("StartAsync: pipe overridden by FENNEFEN_PIPE_OVERRIDE = {0} (skipping mode detection and daemon spawn)", override_);
            SetStatus(Localization.L.T("Status_Connecting"),
                $"Connecting to pipe \\\\.\\pipe\\{PipeName}…");

            for (int attempt = 0; attempt < 12; attempt++)
            {
                if (ct.IsCancellationRequested) break;
                if (await TryConnectAsync(TimeSpan.FromMilliseconds(500), ct))
                {
                    Logger.Log("StartAsync: connected to override pipe on attempt {0}", attempt + 1);
                    return;
                }
                await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
            }
            Logger.Log("StartAsync: override pipe '{0}' never responded after 12 attempts. Fixture daemon may have died.", override_);
            DaemonNotRunning = true;
            SetStatus($"Test pipe {PipeName} unreachable");
            return;
        }

        // The daemon takes two mutually-exclusive hosting modes, selected from the
        // [daemon] section of config.ini:
        //
        //   standalone      — the GUI hosts the engine in-process or spawns a
        //                     user-mode daemon child. This is the default.
        //   service         — the daemon runs inside the fennefen-daemon service;
        //                     the GUI only connects to it and never spawns it.
        // config.ini lives under Environment.SpecialFolder.CommonApplicationData.
        bool isServiceMode = false;
        try
        {
            string cfg = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData), "fennefen", "config.ini");
            if (File.Exists(cfg))
            {
                isServiceMode = ParseIsServiceMode(File.ReadAllLines(cfg));
            }
        }
        catch { /* unreadable config → assume standalone */ }
        IsServiceMode = isServiceMode;

        // IsServiceMode is flipped above, before the first probe, so the UI can
        // adjust before the connection is up.
        try { ModeChanged?.Invoke(this, EventArgs.Empty); } catch { }

        if (isServiceMode)
        {
            // Service mode: the pipe is fixed and the daemon is the service
            // process — nothing for us to spawn. If the service isn't there
            // we report "Not installed" instead of spinning up a child copy.
            PipeName = "fennefen";
            ServiceController.Status svcState = ServiceController.QueryStatus("fennefen-daemon");
            Logger.Log("StartAsync: service mode, service status = {0}", svcState);
            if (svcState == ServiceController.Status.NotInstalled)
            {
                ServiceMissing = true;
                SetStatus(Localization.L.T("Status_ServiceNotInstalled"));
                return;
            }
            SetStatus(Localization.L.T("Status_Connecting"),
                $"Connecting to service pipe \\\\.\\pipe\\{PipeName}…");
        }
        else
        {
            PipeName = ResolvePipeName();
            SetStatus(Localization.L.T("Status_Connecting"),
                $"Connecting to pipe \\\\.\\pipe\\{PipeName}…");
        }

        if (await TryConnectAsync(TimeSpan.FromMilliseconds(500), ct))
        {
            Logger.Log("StartAsync: connected on first probe");
            return;
        }

        // While the desktop is locked the engine is not brought up;
        // connect-only is still allowed (the probe above may have reached
        // an already-running daemon).
        if (!isServiceMode)
        {
            if (SessionAway)
            {
                Logger.Log("StartAsync: session is away — not bringing the engine up");
            }
            else if (HoldForDriverSwitch)
            {
                Logger.Log("StartAsync: driver switch pending — not bringing the engine up, connect only");
            }
            else if (IsDaemonAlive())
            {
                Logger.Log("StartAsync: daemon already alive (singleton mutex held) — not spawning a second instance, will retry connect");
            }
            else
            {
                DateTime now = DateTime.UtcNow;
                if (_lastSpawnAttempt is null ||
                    (now - _lastSpawnAttempt.Value).TotalSeconds >= 30.0)
                {
                    _lastSpawnAttempt = now;

                    // Default path: host the engine in this process. If
                    // hosting is disabled or the in-process load fails we
                    // fall through to the spawn-fennefen-daemon path so the
                    // user isn't stranded with no engine at all.
                    bool hostInProcess = EngineHost.HostingEnabled();
                    string? hostReason = null;
                    bool hostOk = false;
                    if (hostInProcess)
                    {
                        (hostOk, hostReason) = await Task.Run(() =>
                        {
                            bool ok = EngineHost.TryStart(out string? reason);
                            return (ok, reason);
                        }, ct);
                    }
                    if (hostOk)
                    {
                        LastSpawnPath = EngineHost.DllPath.Length > 0
                            ? EngineHost.DllPath + " (in-process engine)"
                            : "(in-process engine)";
                        LastSpawnError = "";
                        Logger.Log("StartAsync: engine hosted in-process (dll={0})", EngineHost.DllPath);
                        SetStatus(Localization.L.T("Status_Starting"), "Starting in-process engine…");
                    }
                    else
                    {
                        // Either hosting disabled, or the in-process attempt
                        // failed and we're falling back to the spawn path.
                        if (hostInProcess)
                        {
                            LastSpawnError = "in-process engine unavailable: " +
                                             (hostReason ?? "no reason reported");
                            Logger.Log("StartAsync: in-process engine unavailable ({0}) — falling back to daemon spawn",
                                hostReason ?? "no reason reported");
                        }
                        await Task.Run(TrySpawnUserDaemon, ct);
                    }
                }
                else
                {
                    Logger.Log("StartAsync: spawn back-off active ({0:F0}s since last attempt)",
                        (now - _lastSpawnAttempt.Value).TotalSeconds);
                }
            }
        }

        for (int attempt = 0; attempt < 12; attempt++)
        {
            if (ct.IsCancellationRequested) break;
            if (await TryConnectAsync(TimeSpan.FromMilliseconds(500), ct))
            {
                Logger.Log("StartAsync: connected on attempt {0}", attempt + 1);
                return;
            }
            await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
        }
        Logger.Log("StartAsync: gave up after 12 attempts");
        if (isServiceMode)
        {
            // Service mode: the daemon isn't ours to start.
            SetStatus(Localization.L.T("Status_ServiceNotResponding"));
        }
        else
        {
            DaemonNotRunning = true;
            SetStatus(Localization.L.T("Status_StartFailed"));
        }
        return;
    }

    /// <summary>
    /// Kicks off <c>fennefen-daemon.exe daemon</c> as a non-elevated child
    /// with a hidden window. Fire-and-forget at the OS level; the
    /// single-instance mutex inside the child makes spawning a second one
    /// a benign no-op. Failures are logged under "StartAsync".
    /// </summary>
    private void TrySpawnUserDaemon()
    {
        string? exe = ServiceManager.Resolve();
        if (exe is null)
        {
            LastSpawnError = "daemon executable not found (looked next to the GUI, in %PROGRAMFILES%\\USBip and %PROGRAMFILES%\\fennefen, and at $FENNEFEN_DAEMON)";
            Logger.Log("StartAsync: could not resolve daemon binary path");
            return;
        }
        LastSpawnPath = exe;
        Logger.Log("StartAsync: user-mode pipe not present, spawning daemon: {0}", exe);
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exe,
            };
            psi.ArgumentList.Add("daemon");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            if (Process.Start(psi) is not null)
            {
                LastSpawnError = "";
                SetStatus(Localization.L.T("Status_Starting"), "Starting user-mode engine…");
            }
            else
            {
                LastSpawnError = "Process.Start returned no process";
            }
        }
        catch (Exception ex)
        {
            LastSpawnError = $"spawn failed: {ex.Message}";
            Logger.LogException("StartAsync.SpawnDaemon", ex);
        }
    }

    private async Task<bool> TryConnectAsync(TimeSpan timeout, CancellationToken ct)
    {
        string pipeName = PipeName;
        Logger.Log("TryConnect: pipe=\\\\.\\pipe\\{0} timeout={1}ms", pipeName, (int)timeout.TotalMilliseconds);
        var pipe = new NamedPipeClientStream(
            ".",
            pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync((int)timeout.TotalMilliseconds, ct);
        }
        catch (TimeoutException)
        {
            Logger.Log("TryConnect: timeout");
            pipe.Dispose();
            return false;
        }
        catch (IOException ioEx)
        {
            Logger.Log("TryConnect: IOException: {0}", ioEx.Message);
            pipe.Dispose();
            return false;
        }
        catch (Exception e)
        {
            Logger.LogException("TryConnect", e);
            pipe.Dispose();
            return false;
        }
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        long generation = Interlocked.Increment(ref _generation);
        _pipe = pipe;
        _readerCts = cts;
        IsConnected = true;
        _ = Task.Run(() => ReaderLoopAsync(pipe, cts, generation));
        SetStatus(Localization.L.T("Main_ConnectedToDaemon"));
        Logger.Log("TryConnect: SUCCESS pipe={0}", pipeName);
        Connected?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// The user-mode daemon's pipe name, derived from the current
    /// process's user SID.
    /// </summary>
    private static string ResolvePipeName()
    {
        using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
        string sidStr = id.User?.Value ?? "default";
        return $"fennefen-{sidStr}";
    }

    /// <summary>
    /// Open the daemon's per-user process-singleton mutex without taking
    /// ownership. Returns <c>true</c> when the mutex already exists, which
    /// means a daemon is already serving this user. Any failure other than
    /// "mutex does not exist" is treated as "daemon exists".
    /// </summary>
    private static bool IsDaemonAlive()
    {
        string sidStr;
        using (var id = System.Security.Principal.WindowsIdentity.GetCurrent())
        {
            sidStr = id.User?.Value ?? "default";
        }
        string mutexName = $"Local\\fennefen-singleton-{sidStr}";
        try
        {
            using var exists = System.Threading.Mutex.OpenExisting(mutexName);
            // OpenExisting takes no ownership, so the Dispose just closes
            // our handle. The daemon keeps the mutex handle on its end.
            return true;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            // No one holds the named mutex — daemon hasn't been launched
            // yet, or has shut down. The caller should spawn a new daemon.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            // The mutex exists but this process can't open it.
            // Treat as "daemon exists".
            return true;
        }
        catch
        {
            // Any other error: be conservative and assume a daemon exists.
            return true;
        }
    }

    private async Task ReaderLoopAsync(NamedPipeClientStream pipe, CancellationTokenSource cts, long generation)
    {
        var ct = cts.Token;
        try
        {
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, 16 * 1024, leaveOpen: true);
            while (!ct.IsCancellationRequested)
            {
                string? line = await reader.ReadLineAsync(ct);
                if (line is null) break;
                if (string.IsNullOrWhiteSpace(line)) continue;

                JsonDocument doc;
                try
                {
                    doc = JsonDocument.Parse(line);
                }
                catch (JsonException)
                {
                    continue;
                }

                if (doc.RootElement.TryGetProperty("event", out JsonElement evt))
                {
                    string name = evt.GetString() ?? "";
                    JsonElement clone = doc.RootElement.Clone();
                    doc.Dispose();
                    _events.Writer.TryWrite(new DaemonEvent(name, clone));
                    continue;
                }

                if (doc.RootElement.TryGetProperty("id", out JsonElement idEl) && idEl.TryGetInt64(out long id))
                {
                    TaskCompletionSource<JsonDocument>? tcs;
                    lock (_pending)
                    {
                        if (_pending.TryGetValue(id, out tcs)) _pending.Remove(id);
                    }
                    if (tcs is null || !tcs.TrySetResult(doc))
                    {
                        doc.Dispose();
                    }
                    continue;
                }
                doc.Dispose();
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        finally
        {
            // Only tear down state belonging to this connection; a newer one
            // may already have replaced it while the read was blocked.
            if (Interlocked.Read(ref _generation) == generation)
            {
                IsConnected = false;
                SetStatus(Localization.L.T("Status_Disconnected"));
                Disconnected?.Invoke(this, null);
                lock (_pending)
                {
                    foreach (var kv in _pending)
                        kv.Value.TrySetException(new IOException("daemon pipe closed"));
                    _pending.Clear();
                }
            }
            cts.Dispose();
            try { pipe.Dispose(); } catch { }
        }
    }

    public async Task<JsonDocument> SendAsync(string cmd, IReadOnlyDictionary<string, object?>? args = null, CancellationToken ct = default)
    {
        var pipe = _pipe;
        if (!IsConnected || pipe is null)
            throw new InvalidOperationException("daemon not connected");

        using var reqCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        reqCts.CancelAfter(RequestTimeout);
        var reqCt = reqCts.Token;

        long id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<JsonDocument>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_pending)
        {
            _pending[id] = tcs;
        }

        try
        {
            var sb = new StringBuilder(128);
            sb.Append("{\"id\":").Append(id).Append(",\"cmd\":\"").Append(cmd).Append('"');
            if (args is not null)
            {
                foreach (KeyValuePair<string, object?> kv in args)
                {
                    sb.Append(",\"").Append(kv.Key).Append("\":");
                    AppendJsonValue(sb, kv.Value);
                }
            }
            sb.Append("}\n");
            byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());

            await _writeLock.WaitAsync(reqCt);
            try
            {
                await pipe.WriteAsync(bytes, reqCt);
                await pipe.FlushAsync(reqCt);
            }
            finally
            {
                _writeLock.Release();
            }

            using CancellationTokenRegistration reg = reqCt.Register(() =>
            {
                lock (_pending)
                {
                    _pending.Remove(id);
                }
                tcs.TrySetCanceled(reqCt);
            });

            return await tcs.Task;
        }
        catch
        {
            lock (_pending)
            {
                _pending.Remove(id);
            }
            throw;
        }
    }

    // Serializes a JSON scalar directly into the request line.
    private static void AppendJsonValue(StringBuilder sb, object? value)
    {
        switch (value)
        {
            case null:
                sb.Append("null");
                break;
            case string s:
                sb.Append('"').Append(EscapeJson(s)).Append('"');
                break;
            case bool b:
                sb.Append(b ? "true" : "false");
                break;
            case int:
            case long:
            case short:
                sb.Append(value);
                break;
            default:
                // Fall back to the ToString form quoted.
                sb.Append('"').Append(EscapeJson(value.ToString() ?? "")).Append('"');
                break;
        }
    }

    private static string EscapeJson(string input)
    {
        var sb = new StringBuilder(input.Length + 8);
        foreach (char c in input)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c);
                    else sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    public void Stop()
    {
        CancellationTokenSource? s = Interlocked.Exchange(ref _readerCts, null);
        if (s is not null)
        {
            try { s.Cancel(); }
            catch (ObjectDisposedException) { }
        }
        try { _pipe?.Dispose(); } catch { }
        _pipe = null;
        IsConnected = false;
        lock (_pending)
        {
            foreach (KeyValuePair<long, TaskCompletionSource<JsonDocument>> kv in _pending)
                kv.Value.TrySetException(new IOException("daemon stopped"));
            _pending.Clear();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        // When we hosted the engine in this process, stop it on
        // GUI exit. Bounded so a stalled call can't hang exit.
        if (EngineHost.HostedThisProcess)
        {
            EngineHost.StopAndWait(5000);
        }
        _events.Writer.TryComplete();
        _writeLock.Dispose();
    }

}
