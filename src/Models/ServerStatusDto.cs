namespace Fennefen.Gui.Models;

/// <summary>
/// One row of the daemon's <c>server-list</c> reply.
/// </summary>
public sealed class ServerStatusDto
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string State { get; set; } = "";
    public int Features { get; set; }
    public string LastError { get; set; } = "";
    public int ReconnectAttempts { get; set; }
}
