using System.Threading.Tasks;

namespace Fennefen.Gui.Services;

/// <summary>Outcome of the SCM/daemon driver-health probe (`probe_driver_health`).
/// Drives the GUI's driver-missing alert and the fennefentray's distinct driver-failed icon.</summary>
public enum VhciHealth
{
    Ok = 0,
    Absent = 1,
    RebootRequired = 2,
}

public interface IServiceController
{
    /// <summary>Returns the SCM service state ("RUNNING", "STOPPED", etc.) or
    /// "NOT_REGISTERED" when the kernel service hasn't been installed yet.</summary>
    Task<string> GetStatusAsync();

    Task<string> GetModeAsync();
    Task<int> SetModeAsync(string mode);

    Task<int> StartAsync();
    Task<int> StopAsync();

    /// <summary>Idempotent VHCI presence safety net: a no-op on a healthy machine, it
    /// recovers a missing `/uvhci0` (stop + start + revalidate). Exit 0 healthy/recovered,
    /// 1 the node is still absent after recovery — nothing more the app can do.</summary>
    Task<int> EnsureVhciNodeAsync();

    /// <summary>Synchronous check for the USB/IP port interface (`NUG1FF5C9…A8C4577701`) —
    /// present iff the USB/IP user-mode bus driver (`usbip-win2.sys`) is bound to the VHCI
    /// controller. Polled on a background thread by `MainWindow.TryHandleEarly…` while it
    /// waits for the driver to arrive after a fresh install.</summary>
    bool VhciInterfacePresent();

    /// <summary>Driver-only install (`install_driver.cmd all`). Exit 0 success, 2 reboot
    /// recommended, other negative on failure.</summary>
    Task<int> InstallDriverAsync();

    /// <summary>Full install in one elevated cmd.exe — stops the service, uninstalls any
    /// older driver/firewall, clean-installs the new driver + firewall.</summary>
    Task<int> InstallAllAsync();
}
