namespace Fennefen.Gui.Services;

/// <summary>
/// Finds the daemon executable: $FENNEFEN_DAEMON, next to the GUI, then the
/// USBip and fennefen folders under Program Files.
/// </summary>
public static class ServiceManager
{
    private const string DaemonExeName = "fennefen-win.exe";

    public static string? Resolve()
    {
        var paths = new List<string>();
        string? overridePath = Environment.GetEnvironmentVariable("FENNEFEN_DAEMON");
        if (!string.IsNullOrEmpty(overridePath)) paths.Add(overridePath);
        paths.Add(Path.Combine(AppContext.BaseDirectory, DaemonExeName));
        paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "USBip", DaemonExeName));
        paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "fennefen", DaemonExeName));
        return paths.FirstOrDefault(File.Exists);
    }
}
