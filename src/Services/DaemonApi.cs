/*
 * Turns the daemon's JSON request/reply channel into typed calls. Each method sends one named
 * command through DaemonClient, with an optional argument dictionary, and awaits a JsonDocument
 * reply. EnsureOk turns an ok=false reply into a DaemonException. Successful replies are read with
 * helpers that fall back to "", 0 or false when a field is missing or has the wrong JSON kind. The
 * only mutable state is the summary from the previous server listing, which limits logging to
 * changes. Server add, remove and reconnect also cap their wait at ten seconds, on top of the
 * caller's token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Fennefen.Gui.Models;

namespace Fennefen.Gui.Services;

public sealed class DaemonApi : IDaemonApi
{
    private readonly DaemonClient _client;
    /// <summary>
    /// Summary string ("name=state, ...") from the previous ListServersAsync call. It is null until
    /// the first call, so the first listing always logs.
    /// </summary>
    private string? _lastListServersSummary;

    public DaemonApi(DaemonClient client) => _client = client;

    public async Task<List<ServerStatusDto>> ListServersAsync(CancellationToken ct = default)
    {
        // The reply is disposed when the method returns, so every value is copied into DTOs before
        // then.
        using var doc = await _client.SendAsync("server-list", ct: ct);
        EnsureOk(doc);
        var root = doc.RootElement;
        var list = new List<ServerStatusDto>();

        // "servers" may arrive either as an embedded JSON string or as an array.
        if (root.TryGetProperty("servers", out var strElt) && strElt.ValueKind == JsonValueKind.String)
        {
            // The string is parsed as a second JSON document. EnumerateArray throws
            // InvalidOperationException if that document's root is not an array.
            using var nested = JsonDocument.Parse(strElt.GetString()!);
            foreach (var s in nested.RootElement.EnumerateArray())
            {
                list.Add(new ServerStatusDto
                {
                    Name = TryStr(s, "name"),
                    Host = TryStr(s, "host"),
                    Port = TryInt(s, "port"),
                    State = TryStr(s, "state"),
                    Features = TryInt(s, "features"),
                    LastError = TryStr(s, "last_error"),
                    ReconnectAttempts = TryInt(s, "attempt"),
                });
            }
        }
        else if (root.TryGetProperty("servers", out var arrElt) && arrElt.ValueKind == JsonValueKind.Array)
        {
            // If "servers" is missing or is neither a string nor an array, no branch runs and an
            // empty list is returned without error.
            foreach (var s in arrElt.EnumerateArray())
            {
                list.Add(new ServerStatusDto
                {
                    Name = TryStr(s, "name"),
                    Host = TryStr(s, "host"),
                    Port = TryInt(s, "port"),
                    State = TryStr(s, "state"),
                    Features = TryInt(s, "features"),
                    LastError = TryStr(s, "last_error"),
                    ReconnectAttempts = TryInt(s, "attempt"),
                });
            }
        }

        // State-change log only — UI polls every ~1s and would spam otherwise.
        var summary = string.Join(", ", list.ConvertAll(s => s.Name + "=" + s.State));
        // Two servers a and b in states connected and idle give "a=connected, b=idle". A log line
        // is written only when this exact string differs from the last one, so a change in order
        // also counts.
        if (_lastListServersSummary != summary)
        {
            Logger.Log(
                "ListServers parsed {0} server(s): [{1}]",
                list.Count,
                summary);
            _lastListServersSummary = summary;
        }

        return list;
    }

    public async Task<List<DeviceModel>> ListDevicesAsync(string? serverName, CancellationToken ct = default)
    {
        // With no server name, "list" is sent with no arguments at all rather than an empty server
        // field.
        Dictionary<string, object?>? args = null;
        if (!string.IsNullOrEmpty(serverName))
            args = new Dictionary<string, object?> { ["server"] = serverName };

        using var doc = await _client.SendAsync("list", args, ct);
        EnsureOk(doc);
        var root = doc.RootElement;
        var list = new List<DeviceModel>();
        // Read once from the reply root and copied into every device, so all devices in one reply
        // share the same value.
        var handover = TryBool(root, "handover");
        if (root.TryGetProperty("devices", out var devs) && devs.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in devs.EnumerateArray())
            {
                list.Add(new DeviceModel
                {
                    Busid       = TryStr(d, "busid"),
                    Vid         = TryHexU16(d, "vid"),
                    Pid         = TryHexU16(d, "pid"),
                    Serial      = TryStr(d, "serial"),
                    Manufacturer = TryStr(d, "manufacturer"),
                    Product     = TryStr(d, "product"),
                    InUseRemotely = TryBool(d, "in_use"),
                    HolderName  = TryStr(d, "holder"),
                    Alias       = TryStr(d, "alias"),
                    Tags        = TryStr(d, "tags"),
                    Name        = TryStr(d, "name"),
                    HandoverSupported = handover,
                });
            }
        }
        return list;
    }

    /// <returns>The op_id assigned by the daemon, or 0 if the daemon didn't send one (old daemon).</returns>
    public async Task<long> AttachAsync(string serverName, string busid, CancellationToken ct = default)
    {
        // busid is always sent; server is added only when it is non-empty. Detach, power reset and
        // both handover calls build their arguments the same way.
        var args = new Dictionary<string, object?> { ["busid"] = busid };
        if (!string.IsNullOrEmpty(serverName))
            args["server"] = serverName;
        using var doc = await _client.SendAsync("attach", args, ct);
        EnsureOk(doc);
        return ReadOpId(doc);
    }

    public async Task<long> DetachAsync(string serverName, string busid, CancellationToken ct = default)
    {
        var args = new Dictionary<string, object?> { ["busid"] = busid };
        if (!string.IsNullOrEmpty(serverName))
            args["server"] = serverName;
        using var doc = await _client.SendAsync("detach", args, ct);
        EnsureOk(doc);
        return ReadOpId(doc);
    }

    private static long ReadOpId(JsonDocument doc)
    {
        // Only a numeric op_id is read. GetInt64 throws FormatException for a fractional number or
        // one outside the long range.
        if (doc.RootElement.TryGetProperty("op_id", out var p) && p.ValueKind == JsonValueKind.Number)
            return p.GetInt64();
        return 0;
    }

    // Null when daemon is engine-attached; else name of the Windows engine holding the driver lock.
    public async Task<string?> EngineHeldByAsync(CancellationToken ct = default)
    {
        using var doc = await _client.SendAsync("status", ct: ct);
        EnsureOk(doc);
        var root = doc.RootElement;
        // Returns null unless engine_dormant is exactly the number 1. A boolean true, a string or
        // the number 2 all give null.
        if (!root.TryGetProperty("engine_dormant", out var d) || d.ValueKind != JsonValueKind.Number || d.GetInt32() != 1)
            return null;
        var holder = root.TryGetProperty("engine_held_by", out var h) ? h.GetString() : null;
        // An empty or missing holder becomes "?", so a dormant engine never yields null here.
        return string.IsNullOrEmpty(holder) ? "?" : holder;
    }

    public async Task<List<DaemonAttachment>> ListAttachmentsAsync(CancellationToken ct = default)
    {
        // Sends the same "status" command as EngineHeldByAsync; each method issues its own
        // request.
        using var doc = await _client.SendAsync("status", ct: ct);
        EnsureOk(doc);
        var list = new List<DaemonAttachment>();
        if (doc.RootElement.TryGetProperty("attachments", out var atts) && atts.ValueKind == JsonValueKind.Array)
        {
            foreach (var a in atts.EnumerateArray())
            {
                // Only entries with server_busid populated count as GUI-managed.
                if (!a.TryGetProperty("server_busid", out var busEl)) continue;
                // GetString returns null for a JSON null, which the next check skips.
                var busid = busEl.GetString();
                if (string.IsNullOrEmpty(busid)) continue;
                // Skip entries that are not yet ready or driver-connected.
                if (a.TryGetProperty("state", out var stEl) && stEl.ValueKind == JsonValueKind.String)
                {
                    var st = stEl.GetString();
                    // A missing or non-string state does not filter the entry. Only a string state
                    // other than these two drops it.
                    if (st != "ready" && st != "driver_connected") continue;
                }
                // A missing server property, or a JSON null, becomes "".
                var srv = a.TryGetProperty("server", out var srvEl) ? srvEl.GetString() ?? "" : "";
                list.Add(new DaemonAttachment(srv, busid));
            }
        }
        return list;
    }

    public async Task PowerResetAsync(string serverName, string busid, CancellationToken ct = default)
    {
        var args = new Dictionary<string, object?> { ["busid"] = busid };
        if (!string.IsNullOrEmpty(serverName))
            args["server"] = serverName;
        using var doc = await _client.SendAsync("power-reset", args, ct);
        EnsureOk(doc);
    }

    public async Task HandoverRequestAsync(string serverName, string busid, CancellationToken ct = default)
    {
        var args = new Dictionary<string, object?> { ["busid"] = busid };
        if (!string.IsNullOrEmpty(serverName))
            args["server"] = serverName;
        using var doc = await _client.SendAsync("handover-request", args, ct);
        EnsureOk(doc);
    }

    public async Task HandoverDecisionAsync(string serverName, string busid, bool approve, CancellationToken ct = default)
    {
        var args = new Dictionary<string, object?> { ["busid"] = busid, ["approve"] = approve };
        if (!string.IsNullOrEmpty(serverName))
            args["server"] = serverName;
        using var doc = await _client.SendAsync("handover-decision", args, ct);
        EnsureOk(doc);
    }

    public async Task ReconnectServerAsync(string serverName, bool force = false, CancellationToken ct = default)
    {
        var args = new Dictionary<string, object?> { ["server"] = serverName, ["force"] = force };
        // The send is cancelled by whichever fires first: the caller's token or the ten-second
        // timer. Both sources are disposed after the reply.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        using var doc = await _client.SendAsync("server-reconnect", args, linked.Token);
        EnsureOk(doc);
    }

    public async Task AddServerAsync(
        string name, string host, int port,
        string pubkey, string? clientKeyFile = null, bool autoReconnect = true,
        CancellationToken ct = default)
    {
        // auto_reconnect is sent as the number 1 or 0, while force in ReconnectServerAsync goes as
        // a JSON boolean.
        var args = new Dictionary<string, object?>
        {
            ["name"] = name,
            ["host"] = host,
            ["port"] = port,
            ["pubkey"] = pubkey,
            ["auto_reconnect"] = autoReconnect ? 1 : 0,
        };
        if (!string.IsNullOrEmpty(clientKeyFile))
            args["client_key_file"] = clientKeyFile;
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        using var doc = await _client.SendAsync("server-add", args, linked.Token);
        EnsureOk(doc);
    }

    public async Task RemoveServerAsync(string name, CancellationToken ct = default)
    {
        var args = new Dictionary<string, object?> { ["server"] = name };
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
        using var doc = await _client.SendAsync("server-remove", args, linked.Token);
        EnsureOk(doc);
    }

    public async Task<string> GenerateKeyAsync(string path, CancellationToken ct = default)
    {
        var args = new Dictionary<string, object?> { ["path"] = path };
        using var doc = await _client.SendAsync("gen-key", args, ct);
        EnsureOk(doc);
        // Returns "" if the reply has no string pubkey.
        return TryStr(doc.RootElement, "pubkey");
    }

    public async Task<string> SaveConfigAsync(CancellationToken ct = default)
    {
        using var doc = await _client.SendAsync("config-save", ct: ct);
        EnsureOk(doc);
        return TryStr(doc.RootElement, "path");
    }

    public async Task<int> ReloadAutostartAsync(CancellationToken ct = default)
    {
        using var doc = await _client.SendAsync("autostart-reload", ct: ct);
        EnsureOk(doc);
        // Returns 0 when count is absent or not a number.
        return TryInt(doc.RootElement, "count");
    }

    public async Task QuitDaemonAsync(CancellationToken ct = default)
    {
        // Daemon drops the pipe after "bye"; treat that race as success.
        try
        {
            // If the connection drops while the reply is read, the catches below treat it as
            // success. Cancellation, other exceptions and an ok=false reply still propagate.
            using var doc = await _client.SendAsync("quit", ct: ct);
            EnsureOk(doc);
        }
        catch (EndOfStreamException) { }
        catch (IOException) { }
    }

    /// <summary>Raise DaemonException if the daemon returned ok=false.</summary>
    private static void EnsureOk(JsonDocument doc)
    {
        var root = doc.RootElement;
        // Only a literal false counts as failure; a missing ok or any other value passes. For
        // example, {"ok":false,"error":"X","message":"m","detail":"d"} throws
        // DaemonException("X","m") with Details["detail"]="d".
        if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.False)
        {
            var code = TryStr(root, "error");
            var msg = TryStr(root, "message");
            var ex = new DaemonException(code, msg);
            // Preserve any extra fields the daemon may have sent (e.g. DETACH_FAILED "detail")
            foreach (var p in root.EnumerateObject())
            {
                if (p.Name == "ok" || p.Name == "error" || p.Name == "message") continue;
                // Extra fields that are not strings, such as numbers or objects, are left out of
                // Details.
                if (p.Value.ValueKind == JsonValueKind.String)
                    ex.Details[p.Name] = p.Value.GetString()!;
            }
            throw ex;
        }
    }

    /// <summary>
    /// Missing, null or non-string values all map to "".
    /// </summary>
    private static string TryStr(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    /// <summary>
    /// Missing or non-numeric values give 0. GetInt32 throws FormatException for fractions or
    /// values outside the int range.
    /// </summary>
    private static int TryInt(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt32() : 0;

    /// <summary>
    /// Normalizes an ID to four lowercase hex digits when it fits in 0..0xFFFF. The number 1234,
    /// the string "1234" and the string "0x04D2" all give "04d2". The number 70000 gives "".
    /// </summary>
    private static string TryHexU16(JsonElement el, string name)
    {
        // Daemon ships vid/pid either as JSON number or a "0x...." / decimal string.
        if (!el.TryGetProperty(name, out var v)) return "";
        if (v.ValueKind == JsonValueKind.Number)
        {
            int n = v.GetInt32();
            if (n < 0 || n > 0xFFFF) return "";
            return n.ToString("x4");
        }
        if (v.ValueKind == JsonValueKind.String)
        {
            string s = v.GetString() ?? "";
            // A prefix check is needed because NumberStyles.HexNumber does not accept a leading
            // "0x".
            bool hex = s.StartsWith("0x") || s.StartsWith("0X");
            if (hex) s = s[2..];
            // Without the prefix the string is read as plain decimal digits, so a value like
            // "04d2" fails to parse.
            if (int.TryParse(s, hex ? System.Globalization.NumberStyles.HexNumber
                                    : System.Globalization.NumberStyles.None, null, out int n)
                && n >= 0 && n <= 0xFFFF)
                return n.ToString("x4");
            // An unparsable or out-of-range string is returned lowercased, without its prefix.
            // "0x10000" gives "10000" and "ABC" gives "abc".
            return s.ToLowerInvariant();
        }
        return "";
    }

    /// <summary>
    /// True for JSON true or any non-zero number. The string "true", false, null and a missing
    /// property all give false.
    /// </summary>
    private static bool TryBool(JsonElement el, string name)
        => el.TryGetProperty(name, out var v)
           && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetInt32() != 0));
}
