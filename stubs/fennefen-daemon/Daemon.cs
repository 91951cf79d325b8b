/*
 * Stand-in for the real daemon, used to run the GUI on a machine without it (stubs/start).
 * Serves the pipe protocol of shared/protocol.md to several clients at once, one pipe instance per
 * client. All state lives in memory and comes from what the clients did: servers added at run
 * time connect when their host:port is in the inventory file (their devices are listed there) and
 * fail otherwise; a device attached by one client is in use for the others; handover moves a
 * device between two clients; a client's holds are released when it disconnects.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Fennefen.Stub;

internal sealed class Daemon
{
    private const int HandoverTimeoutMs = 30000;

    private sealed class Client
    {
        public string Name = "";
        public StreamWriter Writer = null!;
        public NamedPipeServerStream Pipe = null!;
    }

    private sealed class Server
    {
        public string Name = "", Host = "", Pubkey = "", ClientKeyFile = "";
        public int Port;
        public bool AutoReconnect;
        public string State = "connecting", LastError = "";
        public int Attempt;
        public bool Handover;
        public List<JsonObject> Devices = new();
    }

    private sealed record Handover(Client Requester, Client Holder);

    private readonly string _pipeName;
    private readonly string _inventoryPath;
    private readonly object _gate = new();
    private readonly List<Client> _clients = new();
    private readonly List<Server> _servers = new();
    private readonly Dictionary<(string Server, string Busid), Client> _holders = new();
    private readonly Dictionary<(string Server, string Busid), Handover> _handovers = new();
    private long _nextOp;
    private int _nextClient;

    public Daemon(string pipeName, string inventoryPath)
    {
        _pipeName = pipeName;
        _inventoryPath = inventoryPath;
    }

    public int Run()
    {
        Console.WriteLine($"fennefen-daemon (stand-in): pipe {_pipeName}, inventory {_inventoryPath}, state {Program.State}");
        while (true)
        {
            var pipe = new NamedPipeServerStream(_pipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            pipe.WaitForConnection();
            _ = Task.Run(() => Serve(pipe));
        }
    }

    private async Task Serve(NamedPipeServerStream pipe)
    {
        var c = new Client { Pipe = pipe, Writer = new StreamWriter(pipe, new UTF8Encoding(false)) };
        lock (_gate)
        {
            c.Name = "client-" + ++_nextClient;
            _clients.Add(c);
        }
        Console.WriteLine($"{c.Name} connected");
        try
        {
            using var reader = new StreamReader(pipe, Encoding.UTF8);
            string? line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                JsonObject? req = null;
                try { req = JsonNode.Parse(line) as JsonObject; } catch { }
                if (req == null) continue;
                lock (_gate) Handle(c, req);
            }
        }
        catch (IOException) { }
        lock (_gate)
        {
            _clients.Remove(c);
            foreach (var key in _holders.Where(h => h.Value == c).Select(h => h.Key).ToList())
                Release(key, c);
            foreach (var key in _handovers.Where(h => h.Value.Requester == c || h.Value.Holder == c).Select(h => h.Key).ToList())
                _handovers.Remove(key);
        }
        Console.WriteLine($"{c.Name} disconnected");
        pipe.Dispose();
    }

    private void Handle(Client c, JsonObject req)
    {
        long id = req["id"] is JsonValue v && v.TryGetValue(out long n) ? n : 0;
        string cmd = Str(req, "cmd");
        if (cmd != "server-list") Console.WriteLine($"{c.Name}: {cmd}");  // the GUI polls server-list every second
        switch (cmd)
        {
            case "server-add":
            {
                string name = Str(req, "name"), host = Str(req, "host");
                string keyFile = Str(req, "client_key_file");
                if (name.Length == 0 || host.Length == 0) { Error(c, id, "bad_request", "server-add needs name and host"); return; }
                if (_servers.Any(s => s.Name == name)) { Error(c, id, "duplicate", $"server '{name}' already exists"); return; }
                if (keyFile.Length > 0 && !File.Exists(keyFile)) { Error(c, id, "key_load", $"cannot read client key file {keyFile}"); return; }
                var srv = new Server
                {
                    Name = name, Host = host, Port = Int(req, "port"), Pubkey = Str(req, "pubkey"),
                    ClientKeyFile = keyFile, AutoReconnect = Int(req, "auto_reconnect") != 0,
                };
                _servers.Add(srv);
                Reply(c, id);
                Connect(srv);
                return;
            }
            case "server-remove":
            {
                var srv = _servers.FirstOrDefault(s => s.Name == Str(req, "server"));
                if (srv == null) { Error(c, id, "unknown_server", $"no server '{Str(req, "server")}'"); return; }
                foreach (var key in _holders.Keys.Where(k => k.Server == srv.Name).ToList())
                    Release(key, _holders[key]);
                _servers.Remove(srv);
                Reply(c, id);
                return;
            }
            case "server-list":
                Reply(c, id, new JsonObject
                {
                    ["servers"] = new JsonArray(_servers.Select(s => (JsonNode)new JsonObject
                    {
                        ["name"] = s.Name, ["host"] = s.Host, ["port"] = s.Port, ["state"] = s.State,
                        ["features"] = s.Handover ? 1 : 0, ["last_error"] = s.LastError, ["attempt"] = s.Attempt,
                    }).ToArray()),
                });
                return;
            case "server-reconnect":
            {
                var srv = _servers.FirstOrDefault(s => s.Name == Str(req, "server"));
                if (srv == null) { Error(c, id, "unknown_server", $"no server '{Str(req, "server")}'"); return; }
                Reply(c, id);
                if (srv.State == "connected" && !Bool(req, "force")) return;
                Broadcast(new JsonObject { ["event"] = "server_reconnecting", ["server"] = srv.Name });
                Connect(srv);
                return;
            }
            case "list":
            {
                string name = Str(req, "server");
                if (name.Length == 0 && _servers.Count != 1) { Error(c, id, "bad_request", "several servers: specify the 'server'"); return; }
                var srv = name.Length == 0 ? _servers[0] : _servers.FirstOrDefault(s => s.Name == name);
                if (!Usable(c, id, srv, name)) return;
                var devices = new JsonArray();
                foreach (var d in srv!.Devices)
                {
                    var row = (JsonObject)d.DeepClone();
                    var holder = _holders.GetValueOrDefault((srv.Name, Str(d, "busid")));
                    row["in_use"] = holder != null && holder != c;
                    row["holder"] = holder != null && holder != c ? holder.Name : "";
                    devices.Add(row);
                }
                Reply(c, id, new JsonObject { ["handover"] = srv.Handover, ["devices"] = devices });
                return;
            }
            case "attach":
            {
                if (!Find(c, id, req, out var key)) return;
                var holder = _holders.GetValueOrDefault(key);
                if (holder != null && holder != c) { Error(c, id, "BUSY", $"{key.Busid} is held by {holder.Name}"); return; }
                long op = ++_nextOp;
                Reply(c, id, new JsonObject { ["op_id"] = op });
                if (holder == null)
                {
                    Send(c, AttachState(key, "attaching", op));
                    _holders[key] = c;
                    StateChanged(key, c);
                }
                Send(c, AttachState(key, "ready", op));
                return;
            }
            case "detach":
            {
                if (!Find(c, id, req, out var key)) return;
                long op = ++_nextOp;
                Reply(c, id, new JsonObject { ["op_id"] = op });
                var holder = _holders.GetValueOrDefault(key);
                if (holder == c)
                {
                    Send(c, AttachState(key, "detaching", op));
                    Release(key, c, op);
                    return;
                }
                // Nothing of this client's to release; it still learns who holds the device.
                Send(c, AttachState(key, "detached", op));
                if (holder != null)
                    Send(c, DeviceState(key, true));
                return;
            }
            case "status":
            {
                string node = File.Exists(Program.VhciNode) ? File.ReadAllText(Program.VhciNode).Trim() : "";
                bool foreign = node.StartsWith("foreign");
                Reply(c, id, new JsonObject
                {
                    ["engine_dormant"] = foreign ? 1 : 0,
                    ["engine_held_by"] = foreign ? node.Substring("foreign".Length).Trim() : "",
                    ["attachments"] = new JsonArray(_holders.Where(h => h.Value == c).Select(h => (JsonNode)new JsonObject
                    {
                        ["server"] = h.Key.Server, ["server_busid"] = h.Key.Busid, ["state"] = "ready",
                    }).ToArray()),
                });
                return;
            }
            case "power-reset":
            {
                if (!Find(c, id, req, out var key)) return;
                var dev = _servers.First(s => s.Name == key.Server).Devices.First(d => Str(d, "busid") == key.Busid);
                if (!Str(dev, "tags").Split(',').Any(t => t.Trim() == "client-reset"))
                {
                    Error(c, id, "not_allowed", $"{key.Busid} has no client-reset tag: power reset is not allowed");
                    return;
                }
                Reply(c, id);
                return;
            }
            case "handover-request":
            {
                if (!Find(c, id, req, out var key)) return;
                var holder = _holders.GetValueOrDefault(key);
                if (holder == null) { Error(c, id, "not_held", $"{key.Busid} is free: attach it"); return; }
                if (holder == c) { Error(c, id, "held_by_self", $"{key.Busid} is already yours"); return; }
                if (_handovers.ContainsKey(key)) { Error(c, id, "pending", $"a handover of {key.Busid} is already pending"); return; }
                var handover = new Handover(c, holder);
                _handovers[key] = handover;
                Reply(c, id);
                Send(holder, new JsonObject
                {
                    ["event"] = "handover_prompt", ["busid"] = key.Busid, ["server"] = key.Server,
                    ["requester"] = c.Name, ["timeout_ms"] = HandoverTimeoutMs, ["taken"] = 0,
                });
                _ = Task.Delay(HandoverTimeoutMs).ContinueWith(_ =>
                {
                    lock (_gate)
                    {
                        if (_handovers.GetValueOrDefault(key) != handover) return;
                        _handovers.Remove(key);
                        Send(c, HandoverResult(key, 3));
                    }
                });
                return;
            }
            case "handover-decision":
            {
                if (!Find(c, id, req, out var key)) return;
                var handover = _handovers.GetValueOrDefault(key);
                if (handover == null || handover.Holder != c) { Error(c, id, "no_request", $"no handover of {key.Busid} is waiting for you"); return; }
                _handovers.Remove(key);
                bool approve = Bool(req, "approve") && _holders.GetValueOrDefault(key) == c;
                Reply(c, id);
                if (approve)
                {
                    _holders[key] = handover.Requester;
                    Send(c, AttachState(key, "detached", 0, "handover"));
                    Send(handover.Requester, AttachState(key, "ready", 0, "handover"));
                    StateChanged(key, handover.Requester);
                }
                Send(handover.Requester, HandoverResult(key, approve ? 1 : 2));
                return;
            }
            case "gen-key":
            {
                string path = Str(req, "path");
                if (path.Length == 0) { Error(c, id, "bad_request", "gen-key needs a path"); return; }
                try
                {
                    using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                    string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
                    if (dir != null) Directory.CreateDirectory(dir);
                    File.WriteAllText(path, key.ExportPkcs8PrivateKeyPem() + "\n");
                    Reply(c, id, new JsonObject { ["pubkey"] = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) });
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Error(c, id, "key_write", e.Message);
                }
                return;
            }
            case "config-save":
            {
                string path = Path.Combine(Program.State, "daemon-config.ini");
                var sb = new StringBuilder("; written by the stand-in daemon's config-save\n");
                foreach (var s in _servers)
                {
                    sb.Append($"\n[server.{s.Name}]\nhost = {s.Host}\nport = {s.Port}\npubkey = {s.Pubkey}\n");
                    sb.Append($"auto_reconnect = {(s.AutoReconnect ? 1 : 0)}\n");
                    if (s.ClientKeyFile.Length > 0) sb.Append($"client_key_file = {s.ClientKeyFile}\n");
                }
                File.WriteAllText(path, sb.ToString());
                Reply(c, id, new JsonObject { ["path"] = path });
                return;
            }
            case "autostart-reload":
                Reply(c, id, new JsonObject
                {
                    ["count"] = Program.ReadList(Program.AutostartFile("user"))
                        .Union(Program.ReadList(Program.AutostartFile("system"))).Count(),
                });
                return;
            case "detach-all":
            {
                // Not a GUI command: the detach-all verb's way in.
                var held = _holders.ToList();
                foreach (var h in held) Release(h.Key, h.Value);
                Reply(c, id, new JsonObject { ["count"] = held.Count });
                return;
            }
            case "quit":
                Reply(c, id);
                Console.WriteLine("quit");
                foreach (var other in _clients) other.Pipe.Dispose();
                Environment.Exit(0);
                return;
            default:
                Error(c, id, "unknown_cmd", $"unknown command '{cmd}'");
                return;
        }
    }

    // Reads the server's host:port from the inventory file: there, it connects with those devices;
    // not there, it fails. Devices that came or went since the last connect are announced.
    private void Connect(Server srv)
    {
        JsonObject? entry = null;
        try { entry = (JsonNode.Parse(File.ReadAllText(_inventoryPath)) as JsonObject)?[$"{srv.Host}:{srv.Port}"] as JsonObject; }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException)
        {
            Console.WriteLine($"inventory {_inventoryPath}: {e.Message}");
        }
        bool wasConnected = srv.State == "connected";
        var old = srv.Devices;
        srv.Devices = entry?["devices"] is JsonArray arr ? arr.OfType<JsonObject>().Select(d => (JsonObject)d.DeepClone()).ToList() : new();
        srv.Handover = entry?["handover"]?.GetValue<bool>() ?? entry != null;
        foreach (var d in old.Where(o => !srv.Devices.Any(n => Str(n, "busid") == Str(o, "busid"))))
        {
            var key = (srv.Name, Str(d, "busid"));
            if (_holders.TryGetValue(key, out var holder)) Release(key, holder);
            if (wasConnected && entry != null)
                Broadcast(new JsonObject { ["event"] = "device_removed", ["busid"] = key.Item2, ["server"] = srv.Name, ["handover"] = srv.Handover ? 1 : 0 });
        }
        if (entry == null)
        {
            srv.State = "failed";
            srv.LastError = "connect_refused";
            srv.Attempt++;
            Broadcast(new JsonObject { ["event"] = "server_disconnected", ["server"] = srv.Name, ["last_error"] = srv.LastError, ["attempt"] = srv.Attempt });
            return;
        }
        srv.State = "connected";
        srv.LastError = "";
        srv.Attempt = 0;
        Broadcast(new JsonObject { ["event"] = "server_connected", ["server"] = srv.Name });
        if (!wasConnected) return;
        foreach (var d in srv.Devices.Where(n => !old.Any(o => Str(o, "busid") == Str(n, "busid"))))
            Broadcast(new JsonObject { ["event"] = "device_added", ["busid"] = Str(d, "busid"), ["server"] = srv.Name, ["handover"] = srv.Handover ? 1 : 0 });
    }

    // Resolves server + busid of a request to a device of a connected server, or answers the error.
    private bool Find(Client c, long id, JsonObject req, out (string Server, string Busid) key)
    {
        string name = Str(req, "server"), busid = Str(req, "busid");
        key = (name, busid);
        var srv = _servers.FirstOrDefault(s => s.Name == name);
        if (!Usable(c, id, srv, name)) return false;
        if (!srv!.Devices.Any(d => Str(d, "busid") == busid))
        {
            Error(c, id, "unknown_busid", $"{name} has no device {busid}");
            return false;
        }
        return true;
    }

    private bool Usable(Client c, long id, Server? srv, string name)
    {
        if (srv == null)
        {
            Error(c, id, "unknown_server", $"no server '{name}'");
            return false;
        }
        if (srv.State != "connected")
        {
            Error(c, id, "no_server", $"server '{name}' is not connected",
                new JsonObject { ["last_error"] = srv.LastError, ["server_state"] = srv.State });
            return false;
        }
        return true;
    }

    private void Release((string Server, string Busid) key, Client holder, long op = 0)
    {
        _holders.Remove(key);
        Send(holder, AttachState(key, "detached", op));
        StateChanged(key, null, holder);
    }

    // Everyone but the old and new holder (who get attach_state) learns whether the device is taken.
    private void StateChanged((string Server, string Busid) key, Client? newHolder, Client? oldHolder = null)
    {
        foreach (var other in _clients.Where(o => o != newHolder && o != oldHolder).ToList())
            Send(other, DeviceState(key, newHolder != null));
    }

    private JsonObject DeviceState((string Server, string Busid) key, bool inUse) => new()
    {
        ["event"] = "device_state_changed", ["busid"] = key.Busid, ["server"] = key.Server,
        ["in_use"] = inUse ? 1 : 0, ["handover"] = _servers.FirstOrDefault(s => s.Name == key.Server)?.Handover == true ? 1 : 0,
    };

    private static JsonObject AttachState((string Server, string Busid) key, string state, long op, string reason = "") => new()
    {
        ["event"] = "attach_state", ["server_busid"] = key.Busid, ["server"] = key.Server, ["state"] = state,
        ["op_id"] = op, ["reason"] = reason,
    };

    private static JsonObject HandoverResult((string Server, string Busid) key, int status) => new()
    {
        ["event"] = "handover_result", ["busid"] = key.Busid, ["server"] = key.Server, ["status"] = status,
    };

    private void Reply(Client c, long id, JsonObject? fields = null)
    {
        var o = new JsonObject { ["id"] = id, ["ok"] = true };
        foreach (var f in fields ?? new JsonObject()) o[f.Key] = f.Value?.DeepClone();
        Send(c, o);
    }

    private void Error(Client c, long id, string code, string message, JsonObject? details = null)
    {
        var o = new JsonObject { ["id"] = id, ["ok"] = false, ["error"] = code, ["message"] = message };
        foreach (var f in details ?? new JsonObject()) o[f.Key] = f.Value?.DeepClone();
        Send(c, o);
    }

    private void Broadcast(JsonObject ev)
    {
        foreach (var c in _clients.ToList()) Send(c, ev);
    }

    private static void Send(Client c, JsonObject o)
    {
        try
        {
            c.Writer.Write(o.ToJsonString() + "\n");
            c.Writer.Flush();
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    private static string Str(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue(out string? s) ? s : "";

    private static bool Bool(JsonObject o, string name) =>
        o[name] is JsonValue v && (v.TryGetValue(out bool b) ? b : v.TryGetValue(out int n) && n != 0);

    private static int Int(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue(out int n) ? n : 0;
}
