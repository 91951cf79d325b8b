using System.ComponentModel;
using System.Diagnostics;

namespace Fennefen.Gui.Services;

/// <summary>
/// The Windows side of the engine as the wizard, Settings and the startup
/// preflight see it: service states through <c>sc.exe query</c>, the VHCI
/// through the daemon's <c>vhci-status</c>, and the changing operations as
/// elevated processes (UAC prompt, Verb "runas").
/// </summary>
public sealed class ServiceController : IServiceController
{
    private const string DaemonService = "fennefen-daemon";

    public enum Status
    {
        Running,
        Starting,
        Stopping,
        Stopped,
        /// <summary>sc knows no service of that name (or could not be asked).</summary>
        NotInstalled,
        Unknown,
    }

    /// <summary>The service's state from AppInstaller.QueryService's lowercase sc words.</summary>
    public static Status QueryStatus(string name) => AppInstaller.QueryService(name) switch
    {
        "running" => Status.Running,
        "start_pending" => Status.Starting,
        "stop_pending" => Status.Stopping,
        "stopped" => Status.Stopped,
        "not installed" => Status.NotInstalled,
        _ => Status.Unknown,
    };

    public static string? FindDaemonBinary() => ServiceManager.Resolve();

    /// <summary>
    /// vhci-status 0 (ours answers) is Ok, 4 (a foreign generation answers until
    /// the reboot that binds ours) is RebootRequired; no interface, no daemon or
    /// an unknown answer is Absent.
    /// </summary>
    public VhciHealth VhciHealthCheck() => DriverInstaller.VhciProbe() switch
    {
        0 => VhciHealth.Ok,
        4 => VhciHealth.RebootRequired,
        _ => VhciHealth.Absent,
    };

    /// <summary>The interface is published, whichever generation answers it (vhci-status 0 or 4).</summary>
    public bool VhciInterfacePresent() => VhciHealthCheck() != VhciHealth.Absent;

    /// <summary>"running", "stopped", "start_pending", "stop_pending", "not_installed" or "unknown".</summary>
    public Task<string> GetStatusAsync() => Task.Run(() => QueryStatus(DaemonService) switch
    {
        Status.Running => "running",
        Status.Starting => "start_pending",
        Status.Stopping => "stop_pending",
        Status.Stopped => "stopped",
        Status.NotInstalled => "not_installed",
        _ => "unknown",
    });

    /// <summary>"service" or "user" from the system config.ini's [daemon] mode; "" while no mode was applied (no file).</summary>
    public Task<string> GetModeAsync() => Task.Run(() =>
    {
        string cfg = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "fennefen", "config.ini");
        if (!File.Exists(cfg)) return "";
        return DaemonClient.ParseIsServiceMode(File.ReadAllLines(cfg)) ? "service" : "user";
    });

    public Task<int> SetModeAsync(string mode) =>
        RunElevatedAsync(DaemonBinary(), mode == "service" ? "service-install" : "service-uninstall");

    public Task<int> StartAsync() => RunElevatedAsync(ScPath(), "start " + DaemonService);

    public Task<int> StopAsync() => RunElevatedAsync(ScPath(), "stop " + DaemonService);

    /// <summary>vhci-ensure-node's 3 (an extra node stays until a restart) is reported as 3010.</summary>
    public async Task<int> EnsureVhciNodeAsync()
    {
        int rc = await RunElevatedAsync(DaemonBinary(), "vhci-ensure-node");
        return rc == 3 ? 3010 : rc;
    }

    /// <summary>This program's own --setup-driver: 0, 3010 reboot required, else failed.</summary>
    public Task<int> InstallDriverAsync() => RunElevatedAsync(OwnExe(), "--setup-driver");

    /// <summary>This program's own --install: 0, 3010 reboot required, else failed.</summary>
    public Task<int> InstallAllAsync() => RunElevatedAsync(OwnExe(), "--install");

    private static string ScPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "sc.exe");

    private static string DaemonBinary() =>
        FindDaemonBinary() ?? throw new FileNotFoundException("fennefen-win.exe not found next to the app or in Program Files");

    private static string OwnExe() =>
        Environment.ProcessPath ?? throw new FileNotFoundException("the path of this program is unknown");

    /// <summary>
    /// Starts the tool through the shell with the elevation prompt and waits for its
    /// exit code. A declined prompt (ERROR_CANCELLED, 1223) is ElevationDeclinedException;
    /// any other start failure is thrown as it is.
    /// </summary>
    private static async Task<int> RunElevatedAsync(string fileName, string arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            Verb = "runas",
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        Process? p;
        try
        {
            p = Process.Start(psi);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new ElevationDeclinedException();
        }
        if (p is null) return -1;
        using (p)
        {
            await p.WaitForExitAsync();
            return p.ExitCode;
        }
    }
}
