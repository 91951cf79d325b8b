namespace Fennefen.Gui;

/// <summary>
/// Command-line switches the GUI reads at startup (the installer verbs are dispatched in Program).
/// </summary>
public static class StartupOptions
{
    /// <summary>True when started with <c>--tray</c>: the main window starts hidden.</summary>
    public static bool StartInTray(string[]? args) =>
        args is not null && Array.IndexOf(args, "--tray") >= 0;
}
