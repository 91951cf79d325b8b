/*
 * Declares the operations the GUI needs from the daemon. They cover listing servers, devices and
 * attachments, attaching and detaching devices by server and busid, handover and power-reset
 * requests, adding and removing servers at runtime, saving config, reloading autostart, and
 * shutdown. Every call is asynchronous and takes an optional CancellationToken.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Fennefen.Gui.Models;
using Fennefen.Gui.Services;

namespace Fennefen.Gui.Services;

// One attached client connection, identified by its (server, busid) pair.
public sealed record DaemonAttachment(string Server, string Busid);

// Abstraction over the daemon so consumers depend on this narrow interface.
public interface IDaemonApi
{
    Task<List<ServerStatusDto>> ListServersAsync(CancellationToken ct = default);
    Task<List<DeviceModel>> ListDevicesAsync(string? server = null, CancellationToken ct = default);
    Task<long> AttachAsync(string server, string busid, CancellationToken ct = default);
    Task<long> DetachAsync(string server, string busid, CancellationToken ct = default);
    Task PowerResetAsync(string server, string busid, CancellationToken ct = default);
    Task HandoverRequestAsync(string server, string busid, CancellationToken ct = default);
    /// <summary>
    /// The allow flag carries the yes-or-no decision for the handover on that server and busid.
    /// </summary>
    Task HandoverDecisionAsync(string server, string busid, bool allow,
        CancellationToken ct = default);
    /// <summary>
    /// Each entry is a DaemonAttachment record, so two entries compare equal when their Server and
    /// Busid values match.
    /// </summary>
    Task<List<DaemonAttachment>> ListAttachmentsAsync(CancellationToken ct = default);
    Task ReconnectServerAsync(string server, bool force = false,
        CancellationToken ct = default);

    // Runtime add/remove of remote servers.
    Task AddServerAsync(string name, string host, int port, string? pubkey,
        string? clientKeyFile = null, bool autoReconnect = true, CancellationToken ct = default);
    Task RemoveServerAsync(string name, CancellationToken ct = default);

    Task<string> SaveConfigAsync(CancellationToken ct = default);

    Task<int> ReloadAutostartAsync(CancellationToken ct = default);

    // Asks the running daemon to shut itself down.
    Task QuitDaemonAsync(CancellationToken ct = default);

    // Default implementation reports no holder.
    Task<string?> EngineHeldByAsync(CancellationToken ct = default) =>
        Task.FromResult<string?>(null);
}
