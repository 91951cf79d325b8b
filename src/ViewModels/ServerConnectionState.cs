/*
 * Defines five connection states with no behavior of their own.
 */
namespace Fennefen.Gui.ViewModels;

public enum ServerConnectionState
{
    /// <summary>
    /// This is the zero value, so an unset field defaults to it.
    /// </summary>
    Unknown,
    Connected,
    Disconnected,
    Reconnecting,
    Failed
}
