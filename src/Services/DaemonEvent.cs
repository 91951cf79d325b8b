using System.Text.Json;

namespace Fennefen.Gui.Services;

/// <summary>
/// The daemon's unsolicited "something changed" notification: the event name
/// plus its payload, handed through untouched.
/// </summary>
public sealed record DaemonEvent(string Name, JsonElement Payload);
