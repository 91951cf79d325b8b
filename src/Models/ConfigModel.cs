namespace Fennefen.Gui.Models;

/// <summary>
/// The GUI-owned part of config.ini, as ConfigManager parses and writes it.
/// </summary>
public sealed class ConfigModel
{
    public List<ServerModel> Servers { get; } = new();

    /// <summary>Servers the user hid with <c>[server.X] disabled = 1</c>.</summary>
    public HashSet<string> HiddenServers { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary><c>[lockdown] locked_keys</c> of the system config.</summary>
    public List<string> LockedKeysFromAdmin { get; } = new();

    public string ClientKeyFile { get; set; } = "";
    public string DefaultServer { get; set; } = "";
    public string CacheScope { get; set; } = "";
    public string LogLevel { get; set; } = "info";
    public string ThemePreference { get; set; } = "auto";
    public string Language { get; set; } = "auto";
    public bool MinimizeToTray { get; set; } = true;
    public bool DetachOnLock { get; set; }

    public ServerModel? FindServer(string name) =>
        Servers.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));

    public ServerModel GetOrCreateServer(string name)
    {
        var srv = FindServer(name);
        if (srv is null)
        {
            srv = new ServerModel { Name = name };
            Servers.Add(srv);
        }
        return srv;
    }
}
