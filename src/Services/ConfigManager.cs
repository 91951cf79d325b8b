using System;
using System.Collections.Generic;
using System.IO;
using Fennefen.Gui.Models;

namespace Fennefen.Gui.Services;

/// <summary>
/// Tiny ini round-tripper. This is intentionally NOT a general ini library —
/// it is just enough to read and write the file that fennefen.exe consumes.
/// Sections the GUI doesn't model are preserved verbatim; the GUI-owned
/// sections are rewritten from a structured model, so user comments inside
/// them are lost on save.
/// </summary>
public sealed class ConfigManager
{
    public ConfigModel Model { get; private set; } = new();
    public string UserConfigPath { get; }
    public string SystemConfigPath { get; }

    private readonly List<string> _rawLines = new();
    // User servers hidden with disabled = 1: out of the model, written back by Save.
    private readonly List<ServerModel> _hiddenUserServers = new();

    public HashSet<string> LockedKeys { get; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> SystemServerNames { get; } = new(StringComparer.OrdinalIgnoreCase);

    public ConfigManager()
    {
        UserConfigPath = ResolveUserConfigPath();
        SystemConfigPath = ResolveSystemConfigPath();
    }

    /// <summary>
    /// Re-read only the system config: which servers it defines and which
    /// keys the administrator has locked.
    /// </summary>
    public void RefreshSystemServers()
    {
        if (!File.Exists(SystemConfigPath))
            return;

        var sysModel = new ConfigModel();
        ParseFile(SystemConfigPath, sysModel, new List<string>(), isSystem: true);

        SystemServerNames.Clear();
        foreach (var s in sysModel.Servers)
            SystemServerNames.Add(s.Name);

        LockedKeys.Clear();
        foreach (var key in sysModel.LockedKeysFromAdmin)
            LockedKeys.Add(key);
    }

    /// <summary>
    /// Mark a system-defined server as hidden. Returns false only when the
    /// administrator has locked the server's hide setting.
    /// </summary>
    public bool HideIfSystemServer(string name)
    {
        if (!SystemServerNames.Contains(name))
            return true;
        if (IsHideLocked(name))
            return false;
        Model.HiddenServers.Add(name);
        return true;
    }

    public bool IsHideLocked(string name)
    {
        return LockedKeys.Contains("server." + name + ".disabled");
    }

    public void Load()
    {
        Model.HiddenServers.Clear();
        SystemServerNames.Clear();
        LockedKeys.Clear();

        if (File.Exists(UserConfigPath))
            ParseFile(UserConfigPath, Model, _rawLines, isSystem: false);

        if (File.Exists(SystemConfigPath))
        {
            var sysModel = new ConfigModel();
            var sysRaw = new List<string>();
            ParseFile(SystemConfigPath, sysModel, sysRaw, isSystem: true);

            // Record the system's lockdown keys (used by IsHideLocked()).
            foreach (var key in sysModel.LockedKeysFromAdmin)
                LockedKeys.Add(key);

            // Track which servers exist in the system config for attribution.
            foreach (var s in sysModel.Servers)
                SystemServerNames.Add(s.Name);
        }

        // Drop user [server.X] disabled=1 overrides that the system has
        // locked: the daemon won't honour them, so the GUI shouldn't act
        // as if they're in effect either.
        Model.HiddenServers.RemoveWhere(IsHideLocked);

        // Drop any server entry the user has hidden, so the model matches
        // what the daemon will actually expose; Save writes them back.
        _hiddenUserServers.AddRange(Model.Servers.FindAll(s => Model.HiddenServers.Contains(s.Name)));
        Model.Servers.RemoveAll(s => Model.HiddenServers.Contains(s.Name));
    }

    public void Save()
    {
        var dir = Path.GetDirectoryName(UserConfigPath);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        // Preserve entire section blocks the GUI doesn't model, so editing
        // the (unrelated) default server / theme / etc. doesn't silently
        // wipe them.
        var foreignLines = ReadForeignSections(UserConfigPath);

        var sb = new System.Text.StringBuilder(2048);
        sb.AppendLine("; fennefen — user configuration.");
        sb.AppendLine("; Edited by the GUI. Manual edits are permitted; the GUI will");
        sb.AppendLine("; reload changes on next startup. System config at");
        sb.AppendLine($"; {SystemConfigPath} is read-only from the GUI.");
        sb.AppendLine();

        if (!string.IsNullOrEmpty(Model.ClientKeyFile))
        {
            sb.AppendLine("[identity]");
            sb.AppendLine($"client_key_file = {Model.ClientKeyFile}");
            sb.AppendLine();
        }

        // A hidden user server keeps its own section, marked disabled.
        var servers = new List<ServerModel>(Model.Servers);
        servers.AddRange(_hiddenUserServers.FindAll(
            h => Model.HiddenServers.Contains(h.Name) && Model.FindServer(h.Name) == null));

        // Hidden servers that aren't also defined elsewhere (i.e. only the
        // system config defines them) still need a user override to forbid
        // exposing them. Synthesise stub `[server.X] disabled=1` sections.
        foreach (var hidden in Model.HiddenServers)
        {
            if (!servers.Exists(
                    s => string.Equals(s.Name, hidden, StringComparison.OrdinalIgnoreCase)))
            {
                sb.AppendLine($"[server.{hidden}]");
                sb.AppendLine("disabled = 1");
                sb.AppendLine();
            }
        }

        foreach (var s in servers)
        {
            sb.AppendLine($"[server.{s.Name}]");
            if (!Model.Servers.Contains(s))
                sb.AppendLine("disabled = 1");
            sb.AppendLine($"host = {s.Host}");
            if (s.Port != 0 && s.Port != 7676)
                sb.AppendLine($"port = {s.Port}");
            if (!string.IsNullOrEmpty(s.Pubkey))
                sb.AppendLine($"pubkey = {CanonicalPubkey(s.Pubkey)}");
            if (!string.IsNullOrEmpty(s.PubkeyFile))
                sb.AppendLine($"pubkey_file = {s.PubkeyFile}");
            if (!string.IsNullOrEmpty(s.ClientKeyFile))
                sb.AppendLine($"client_key_file = {s.ClientKeyFile}");
            sb.AppendLine($"auto_reconnect = {(s.AutoReconnect == true ? 1 : 0)}");
            if (s.ReconnectIntervalMs != 0)
                sb.AppendLine($"reconnect_interval_ms = {s.ReconnectIntervalMs}");
            sb.AppendLine();
        }

        if (!string.IsNullOrEmpty(Model.DefaultServer))
        {
            sb.AppendLine("[default]");
            sb.AppendLine($"server = {Model.DefaultServer}");
            sb.AppendLine();
        }

        if (!string.IsNullOrEmpty(Model.CacheScope))
        {
            sb.AppendLine("[cache]");
            sb.AppendLine($"scope = {Model.CacheScope}");
            sb.AppendLine();
        }

        sb.AppendLine("[logging]");
        sb.AppendLine($"level = {Model.LogLevel}");
        sb.AppendLine();

        sb.AppendLine("[gui]");
        sb.AppendLine($"theme = {Model.ThemePreference}");
        sb.AppendLine($"language = {Model.Language}");
        sb.AppendLine($"minimize_to_tray = {(Model.MinimizeToTray == true ? 1 : 0)}");
        sb.AppendLine($"detach_on_lock = {(Model.DetachOnLock == true ? 1 : 0)}");

        // Re-emit foreign sections AFTER our owned ones, separated by a
        // blank line. The ini parser keys off `[…]` headers so order
        // doesn't matter functionally; this keeps the GUI-managed keys
        // visually grouped at the top.
        if (foreignLines.Count > 0)
        {
            sb.AppendLine();
            foreach (var line in foreignLines)
                sb.AppendLine(line);
        }

        File.WriteAllText(UserConfigPath, sb.ToString());
    }

    private static bool IsOwnedSection(string section)
    {
        // Sections that ConfigManager manages directly. Everything else
        // is foreign and gets preserved verbatim on Save().
        section = section.Trim().ToLowerInvariant();
        return section == "identity"
            || section == "default"
            || section == "cache"
            || section == "logging"
            || section == "gui"
            || section.StartsWith("server.");
    }

    /// <summary>
    /// Return the raw text lines that belong to sections NOT modelled by
    /// ConfigManager. Preserved verbatim (including comments) on Save() so
    /// unmodelled sections survive a GUI round-trip.
    /// </summary>
    private static List<string> ReadForeignSections(string path)
    {
        var output = new List<string>();
        if (!File.Exists(path)) return output;

        var lines = File.ReadAllLines(path);
        bool inForeign = false;

        foreach (var raw in lines)
        {
            string line = raw;
            int semi = line.IndexOf(';');
            int hash = line.IndexOf('#');
            int cmtStart = semi >= 0 && hash >= 0
                         ? Math.Min(semi, hash)
                         : Math.Max(semi, hash);
            if (cmtStart >= 0) line = line.Substring(0, cmtStart);
            line = line.Trim();

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                inForeign = !IsOwnedSection(line.Substring(1, line.Length - 2));
            }

            if (inForeign)
                output.Add(raw);
        }

        // Strip trailing blank lines so we don't grow under repeated saves.
        while (output.Count > 0 && output[^1].Trim().Length == 0)
            output.RemoveAt(output.Count - 1);

        return output;
    }

    /// <summary>
    /// Validate a base64-encoded Ed25519 public key and return it in
    /// canonical form: trailing '=' padding normalised to one. Accepts the
    /// common user-input shapes:
    ///   "oFfv...lERjw=="   (extra padding)
    ///   "oFfv...lERjw="    (canonical)
    ///   "oFfv...lERjw"     (padding missing)
    ///   "oFfv... lERjw==\n" (whitespace inside / around)
    /// If decoding fails or the key isn't 32 bytes, returns the original
    /// unchanged so callers can surface the parse error themselves.
    /// </summary>
    private static string CanonicalPubkey(string input)
    {
        // Strip ALL whitespace and trailing '='s — we'll re-add canonical
        // padding below. Doing both inside one pass means we never confuse
        // 'user typed "abc== " with two trailing chars of which one is
        // whitespace' with "abc=" + invalid.
        var stripped = new System.Text.StringBuilder(input.Length);
        foreach (char c in input)
        {
            if (char.IsWhiteSpace(c)) continue;
            if (c == '=') continue;
            stripped.Append(c);
        }
        string core = stripped.ToString();
        // RFC 4648: standard base64 padding aligns to a 4-char group; with
        // zero or one '=' the core length must mod 4 == 0 or == 3,
        // respectively. For Ed25519's 32-byte payload the natural core
        // length is 43 chars (32 * 4 / 3, rounded up), which with one '='
        // mods to 3 — clean. Pad to the next full group.
        string canonical = core + new string('=', (4 - core.Length % 4) % 4);

        try
        {
            var bytes = Convert.FromBase64String(canonical);
            // Save back canonical form: trim trailing '=' runs to at most
            // one. Ed25519 always encodes 32 bytes, so padding length
            // never exceeds 2.
            return bytes.Length == 32 ? Convert.ToBase64String(bytes) : input;
        }
        catch (FormatException)
        {
            // Genuinely not base64 (probably a typo); leave verbatim.
            return input;
        }
    }

    /// <summary>
    /// Load settings from an external ini file (USB config import). By default
    /// only adds servers that don't already exist; with overwrite, existing
    /// servers are updated from the imported file. Adopts the client key file
    /// only if the current `[identity]` didn't specify one.
    /// </summary>
    public ImportResult ImportFromFile(string path, bool overwrite = false)
    {
        var result = new ImportResult();
        if (!File.Exists(path)) return result;

        var imported = new ConfigModel();
        var dummy = new List<string>();
        ParseFile(path, imported, dummy, isSystem: false);

        foreach (var srv in imported.Servers)
        {
            if (string.IsNullOrWhiteSpace(srv.Name)) continue;
            var existing = Model.FindServer(srv.Name);
            if (existing == null)
            {
                Model.Servers.Add(srv);
                result.Added.Add(srv.Name);
            }
            else if (overwrite)
            {
                existing.Host = srv.Host;
                existing.Port = srv.Port;
                existing.Pubkey = srv.Pubkey;
                existing.ClientKeyFile = srv.ClientKeyFile;
                existing.AutoReconnect = srv.AutoReconnect;
                existing.ReconnectIntervalMs = srv.ReconnectIntervalMs;
                result.Updated.Add(srv.Name);
            }
            else
            {
                result.Skipped.Add(srv.Name);
            }
        }

        if (string.IsNullOrEmpty(Model.ClientKeyFile)
            && !string.IsNullOrEmpty(imported.ClientKeyFile))
        {
            Model.ClientKeyFile = imported.ClientKeyFile;
            result.ClientKeyFileImported = true;
        }

        return result;
    }

    /// <summary>
    /// Collapse doubled backslashes inside a Windows-style path (as left by
    /// escaped ini values), keeping a leading UNC `\\` prefix intact.
    /// Already-collapsed paths pass through unchanged.
    /// </summary>
    private static string NormalizePathValue(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;
        if (!value.Contains(@"\\")) return value;

        bool isUnc = value.StartsWith(@"\\");
        string prefix = isUnc ? value[..2] : "";
        string rest = isUnc ? value[2..] : value;
        while (rest.Contains(@"\\"))
            rest = rest.Replace(@"\\", @"\");
        return prefix + rest;
    }

    // ---------- parsing ----------

    private static void ParseFile(string path,
                                   ConfigModel model,
                                   List<string> rawLines,
                                   bool isSystem)
    {
        string currentSection = "";
        foreach (var rawLine in File.ReadAllLines(path))
        {
            rawLines.Add(rawLine);
            string line = rawLine;

            int semi = line.IndexOf(';');
            int hash = line.IndexOf('#');
            int cmtStart = semi >= 0 && hash >= 0
                         ? Math.Min(semi, hash)
                         : Math.Max(semi, hash);
            if (cmtStart >= 0) line = line.Substring(0, cmtStart);
            line = line.Trim();
            if (line.Length == 0) continue;

            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                currentSection = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant();
                continue;
            }

            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            string key = line.Substring(0, eq).Trim().ToLowerInvariant();
            string value = line.Substring(eq + 1).Trim();

            ApplyKey(model, currentSection, key, value, isSystem);
        }
    }

    private static void ApplyKey(ConfigModel model, string section, string key,
                                 string value, bool isSystem)
    {
        switch (section)
        {
            case "identity":
                if (key == "client_key_file")
                    model.ClientKeyFile = NormalizePathValue(value);
                break;

            case "default":
                if (key == "server") model.DefaultServer = value;
                break;

            case "cache":
                if (key == "scope") model.CacheScope = value;
                break;

            case "logging":
                if (key == "level") model.LogLevel = value;
                break;

            case "gui":
                if (key == "theme") model.ThemePreference = value;
                else if (key == "language") model.Language = value;
                else if (key == "minimize_to_tray") model.MinimizeToTray = ParseBool(value);
                else if (key == "detach_on_lock") model.DetachOnLock = ParseBool(value);
                break;

            default:
                if (section.StartsWith("server."))
                {
                    string name = section.Substring("server.".Length);
                    if (key == "disabled")
                    {
                        // A user-side `[server.X] disabled = 1` hides the
                        // server from the GUI; the daemon enforces the
                        // same gate on its own. `disabled = 0` reveals
                        // a previously-hidden system server.
                        if (!isSystem)
                        {
                            if (ParseBool(value)) model.HiddenServers.Add(name);
                            else model.HiddenServers.Remove(name);
                        }
                    }
                    else
                    {
                        var srv = model.GetOrCreateServer(name);
                        switch (key)
                        {
                            case "host": srv.Host = value; break;
                            case "port":
                                int.TryParse(value, out int p);
                                srv.Port = p;
                                break;
                            case "pubkey": srv.Pubkey = value; break;
                            case "pubkey_file":
                                srv.PubkeyFile = NormalizePathValue(value);
                                break;
                            case "client_key_file":
                                srv.ClientKeyFile = NormalizePathValue(value);
                                break;
                            case "auto_reconnect":
                                srv.AutoReconnect = ParseBool(value);
                                break;
                            case "reconnect_interval_ms":
                                int.TryParse(value, out int ri);
                                srv.ReconnectIntervalMs = ri;
                                break;
                        }
                    }
                }
                else if (section == "lockdown" && key == "locked_keys" && isSystem)
                {
                    foreach (var k in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        string trimmed = k.Trim();
                        if (trimmed.Length > 0)
                            model.LockedKeysFromAdmin.Add(trimmed);
                    }
                }
                break;
        }
    }

    private static bool ParseBool(string value)
    {
        value = value.Trim().ToLowerInvariant();
        return value == "1" || value == "true" || value == "yes" || value == "on";
    }

    private static string ResolveUserConfigPath()
    {
        string appData = Environment.GetEnvironmentVariable("APPDATA");
        if (string.IsNullOrEmpty(appData))
            appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(appData, "fennefen", "config.ini");
    }

    private static string ResolveSystemConfigPath()
    {
        string programData = Environment.GetEnvironmentVariable("PROGRAMDATA");
        if (string.IsNullOrEmpty(programData))
            programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        return Path.Combine(programData, "fennefen", "config.ini");
    }

    public sealed class ImportResult
    {
        public List<string> Added { get; } = new();
        public List<string> Skipped { get; } = new();
        public List<string> Updated { get; } = new();
        public bool ClientKeyFileImported { get; set; }
        public int TotalChanges =>
            Added.Count + Updated.Count + (ClientKeyFileImported ? 1 : 0);
    }
}
