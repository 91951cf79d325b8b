namespace Fennefen.Gui.Models;

/// <summary>
/// One <c>[server.NAME]</c> section of config.ini.
/// </summary>
public sealed class ServerModel
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Pubkey { get; set; } = "";
    public string PubkeyFile { get; set; } = "";
    public string ClientKeyFile { get; set; } = "";
    public bool AutoReconnect { get; set; } = true;
    public int ReconnectIntervalMs { get; set; }
}
