namespace Fennefen.Gui.ViewModels;

public enum ToastKind
{
    Success,
    Error,
    Info,
    /// <summary>A USB device was plugged in / pulled while the GUI was detached from the daemon —
    /// the ONLY condition that arms the (otherwise silent) detached device alert.</summary>
    Detached
}
