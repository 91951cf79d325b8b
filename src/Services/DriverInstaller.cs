/*
 * Installs, stages, lists and removes the two bundled driver packages (UDE and filter) by running
 * pnputil.exe against INF files extracted from embedded resources, and decides what to do from the
 * Windows INF store and a probe of the live VHCI. Run dispatches a verb, and Install first asks
 * AssessInstalledDrivers for a plan. That plan may purge, stage for the next boot, finish a
 * pending switch, or fall through to a plain /add-driver /install of each INF. Store reads go
 * through EnumUsbipOemInfs, which also resets and fills the shared unreadableInfs counter that the
 * assessment reads right after each pass. DriverSwitchMarker carries a pending switch across
 * reboots. Every message goes to the console when one is attached and is always appended to a log
 * file.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Fennefen.Gui.Services;

/// <summary>
/// Installs/uninstalls the usbip2 UDE and filter driver packages: the embedded
/// .sys/.inf/.cat files are extracted to a temp directory, then
/// <c>pnputil /add-driver … /install</c> is run. A read-only status listing is
/// available without elevation.
/// </summary>
[SupportedOSPlatform("windows")]
internal static partial class DriverInstaller
{
    /// <summary>
    /// INFs are processed in this order everywhere. Each service name is the file name with ".inf"
    /// removed, for example usbip2_ude.inf gives usbip2_ude, and FinishSwitch, AddMissingComponents
    /// and AssessInstalledDrivers all rely on that.
    /// </summary>
    private static readonly string[] DriverInfs = { "usbip2_ude.inf", "usbip2_filter.inf" };

    /// <summary>
    /// Every resource ExtractPackage copies out, so each INF finds its .sys and .cat in the same
    /// temp directory; each must exist as "drivers/&lt;name&gt;" in the assembly or extraction
    /// throws.
    /// </summary>
    private static readonly string[] DriverFiles =
    {
        "usbip2_ude.sys", "usbip2_ude.inf", "usbip2_ude.cat",
        "usbip2_filter.sys", "usbip2_filter.inf", "usbip2_filter.cat",
    };

    // Deliberately longer than the per-attempt detach cap: removing a driver
    // package can take minutes.
    private static readonly TimeSpan PnputilTimeout = TimeSpan.FromMinutes(5);

    private static readonly TimeSpan DetachTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Called with -1 (attach to the parent process's console); the result is ignored, and with no
    /// console Emit's write is caught and the message still reaches the log.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);

    /// <summary>
    /// Returns the process exit code: 0 success, 1 failure, 3010 reboot required, 5 when not
    /// elevated.
    /// </summary>
    public static int Run(string verb)
    {
        AttachConsole(-1); // reuse the parent's console so output shows even via relaunch
        // Checked before the elevation test so a non-administrator can still list packages.
        if (verb == "status")
        {
            // Read-only diagnostics: LISTS what is installed, never judges it.
            return Status();
        }

        // Only reached for verbs other than status, so an unelevated unknown verb returns 5 rather
        // than the 1 from Fail.
        if (!IsElevated())
        {
            Emit("ERROR: administrator rights are required (driver-store operations). Re-run from an elevated prompt.");
            return 5; // ERROR_ACCESS_DENIED
        }

        return verb switch
        {
            "install"   => Install(),
            "uninstall" => Uninstall(),
            _           => Fail($"unknown driver verb '{verb}'"),
        };
    }

    /// <summary>
    /// Make the installed drivers match the embedded ones. What must happen
    /// first is decided by <see cref="AssessInstalledDrivers"/>: a different
    /// driver bound to a live VHCI is only staged for the next boot, never torn
    /// out from under the device.
    /// </summary>
    private static int Install()
    {
        Emit("fennefen: installing USB/IP drivers");

        // UpToDate, SwitchFailed, StageForReboot and PurgeLeftovers all return here. Only Upgrade
        // and a successful PurgeFirst fall through to the add-driver loop below.
        switch (AssessInstalledDrivers(out string driverSummary))
        {
            case DriverPlan.UpToDate:
                Emit($"drivers already up to date ({driverSummary}) — nothing to do");
                return 0;

            case DriverPlan.Upgrade:
                Emit($"upgrading drivers in place ({driverSummary}) — no purge needed");
                break;

            case DriverPlan.PurgeFirst:
                // The VHCI interface is not published, so no running driver is
                // touched by removing the conflicting packages.
                Emit($"conflicting/newer driver packages present ({driverSummary}) — purging first");
                {
                    // The detach outcome chooses /force or /uninstall deletion. Any failure or
                    // reboot request stops the install, so the new packages are never added over a
                    // half-removed set.
                    PurgeResult purged = PurgeExistingPackages(TryDetachAll("driver purge"));
                    if (purged.Failed || purged.RebootNeeded)
                    {
                        Emit("ERROR: previous driver packages were not fully removed; reboot if requested and retry");
                        return 1;
                    }
                }
                break;

            case DriverPlan.SwitchFailed:
                // A foreign generation still answers after the reboot that
                // followed staging: stop repeating the same install.
                Emit($"ERROR: the staged driver switch did not complete ({driverSummary}). " +
                     "Automatic live removal is disabled; manual driver recovery is required. The pending marker is retained.");
                return 1;

            case DriverPlan.StageForReboot:
                // A different driver is BOUND to our device and must not be
                // torn out from under it.
                Emit($"a different driver is bound to a live VHCI ({driverSummary}) — " +
                     "staging the new package for the next boot, not touching the running one");
                return StageForReboot();

            case DriverPlan.PurgeLeftovers:
                Emit($"our driver is bound ({driverSummary}) — removing the leftover package(s)");
                return FinishSwitch();
        }

        // Reaching the actual install means no pending switch is left.
        if (DriverSwitchMarker.Exists())
        {
            // A marker left behind would let a later assessment, after a reboot, report
            // SwitchFailed for an install that actually completed.
            DriverSwitchMarker.Clear();
        }

        // The temp directory is removed in finally, including when pnputil or extraction throws.
        string tempDir = ExtractPackage();
        try
        {
            bool allOk = true, rebootNeeded = false;
            // Both INFs are attempted even after one fails. The result is 1 if any failed, else
            // 3010 if any needed a reboot, else 0. For example, ude returning 0 and filter
            // returning 3010 prints the reboot message and returns 3010.
            foreach (string inf in DriverInfs)
            {
                string infPath = Path.Combine(tempDir, inf);
                int rc = RunPnputil($"/add-driver \"{infPath}\" /install");
                // 259 is counted as installed as well as 0; the code treats -805306369 as a wedged
                // device stack.
                if (rc == 3010) { rebootNeeded = true; Emit($"{inf}: installed, reboot required"); }
                else if (rc == 0 || rc == 259) Emit($"{inf}: installed (rc={rc})");
                else if (rc == -805306369)
                {
                    // The device stack is wedged: /add-driver WITHOUT /install
                    // only stages the package, touching no device at all.
                    Emit($"{inf}: device stack wedged — staging the package without touching devices");
                    // Staging-only fallback; any accepted code still sets rebootNeeded, because
                    // nothing was bound to a device.
                    int staged = RunPnputil($"/add-driver \"{infPath}\"");
                    if (staged == 0 || staged == 259 || staged == 3010)
                    {
                        rebootNeeded = true;
                        Emit($"{inf}: staged in the driver store — REBOOT to finish binding it");
                    }
                    else
                    {
                        allOk = false;
                        Emit($"ERROR: {inf} could not even be staged (rc={staged}) — reboot and install again");
                    }
                }
                else { allOk = false; Emit($"ERROR: add-driver {inf} failed (rc={rc}) — redirection will not work until this succeeds"); }
            }
            if (!allOk) return 1;
            Emit(rebootNeeded ? "drivers installed — REBOOT required to complete" : "drivers installed");
            return rebootNeeded ? 3010 : 0;
        }
        finally { TryDeleteDir(tempDir); }
    }

    /// <summary>
    /// Stage the new files in the driver store without touching any device,
    /// ask the daemon to flag the VHCI devnode for driver re-selection at the
    /// next boot, and record the pending driver switch.
    /// </summary>
    private static int StageForReboot()
    {
        // The package is extracted again here, independently of Install, and deleted in finally.
        string tempDir = ExtractPackage();
        try
        {
            // Filled from the first INF whose DriverVer parses; stays empty when none does, and
            // the marker is then written with an empty version.
            string bundleVersion = "";
            foreach (string inf in DriverInfs)
            {
                string infPath = Path.Combine(tempDir, inf);

                // A plain /add-driver only adds to the store; /install would
                // bind over the live device.
                int staged = RunPnputil($"/add-driver \"{infPath}\"");
                // 259 = no newer driver available: the package is in the store.
                if (staged == 0 || staged == 259 || staged == 3010)
                {
                    Emit($"{inf}: staged in the driver store (rc={staged})");
                }
                else
                {
                    Emit($"ERROR: {inf} could not be staged (rc={staged}) — the update cannot continue; " +
                         "nothing was changed on the running driver");
                    return 1;
                }

                // Read after staging succeeds, so a failed staging returns before any version is
                // taken.
                if (bundleVersion.Length == 0)
                {
                    // A read failure leaves bundleVersion empty and the loop tries the next INF.
                    try { bundleVersion = ParseDriverVer(File.ReadAllText(infPath))?.ToString() ?? ""; }
                    catch { /* marker records an unknown version */ }
                }
            }

            // Best-effort: the daemon marks its VHCI devnode for driver
            // re-selection at the next boot.
            bool armed = false;
            // Resolve returning null means no executable to call, which takes the warning branch
            // below.
            string exe = ServiceManager.Resolve();
            if (exe != null)
            {
                // Capped at 20 seconds. Its stdout and stderr go only to the log, not the console.
                var arm = ProcessRunner.Run(new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = "vhci-mark-reinstall",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                }, TimeSpan.FromSeconds(20));
                if (!string.IsNullOrWhiteSpace(arm.StdOut))
                    LogOnly(arm.StdOut.Trim());
                if (!string.IsNullOrWhiteSpace(arm.StdErr))
                    LogOnly(arm.StdErr.Trim());
                // Armed only when the command finished within the cap, started, and exited 0; the
                // flag is stored in the marker.
                armed = !arm.TimedOut && arm.StartError == null && arm.ExitCode == 0;
                Emit(armed ? "VHCI devnode flagged for driver re-selection at the next boot"
                           : $"warn: could not flag the VHCI devnode for re-selection (rc={arm.ExitCode}) — " +
                             "after the reboot, run the install again to complete the switch");
            }
            else
            {
                Emit("warn: fennefen-win.exe not found — cannot flag the VHCI devnode; " +
                     "after the reboot, run the install again to complete the switch");
            }

            // By this point both packages are already in the store; only the running driver is
            // untouched, which is what the error message reports.
            try
            {
                EnsureMarkerDirAcl();
                DriverSwitchMarker.Write(bundleVersion, armed);
                Emit($"pending driver switch recorded in {DriverSwitchMarker.Path}");
            }
            catch (Exception ex)
            {
                Emit($"ERROR: could not write {DriverSwitchMarker.Path}: {ex.Message} — " +
                     "the update cannot continue; nothing was changed on the running driver");
                return 1;
            }

            Emit("new driver staged — REBOOT required: the switch happens at the next boot, " +
                 "and device redirection is unavailable until then");
            // 3010 tells the caller a reboot is needed; the switch is finished by a later install
            // run taking the PurgeLeftovers path.
            return 3010;
        }
        finally { TryDeleteDir(tempDir); }
    }

    /// <summary>
    /// Re-assert the security of the pending marker's directory before the
    /// marker is written.
    /// </summary>
    private static void EnsureMarkerDirAcl()
    {
        // Both marker writes (StageForReboot and FinishSwitch) call this first.
        DriverSwitchMarker.EnsureDirectorySecurity();
    }

    /// <summary>
    /// Complete a staged driver switch once our driver is bound: stage any
    /// missing component, check the bound version of every service, and only
    /// when all match remove the leftover packages and the pending marker.
    /// </summary>
    private static int FinishSwitch()
    {
        // Staged does not stop the check below but prevents a hard failure, since the newly staged
        // component still needs its own reboot.
        StageResult staging = AddMissingComponents();
        switch (staging)
        {
            case StageResult.Staged:
                Emit("a component was missing from the store and is now staged — it binds at the next boot");
                break;
            case StageResult.Failed:
                Emit("ERROR: the driver switch is not complete — a component could not be staged; run the install again");
                return 1;
        }

        // Collects services whose bound version is not the embedded one, including those whose
        // bound version could not be read (null).
        var unfinished = new List<string>();
        for (int i = 0; i < DriverInfs.Length; i++)
        {
            string inf = DriverInfs[i];
            Version expected = EmbeddedDriverVer(inf);
            // Unknown embedded version: skip that INF's check.
            if (expected is not null)
            {
                string service = inf.Replace(".inf", "");
                Version bound = BoundDriverVer(service);
                if (bound == expected)
                {
                    Emit($"{service}: bound at {bound}");
                    continue;
                }

                unfinished.Add(service);
                Emit($"{service}: loaded from {(bound is null ? "an unknown package" : $"version {bound}")}, " +
                     $"not {expected}");
            }
        }

        // Fails hard only when something is unfinished, nothing was staged in this run, and the
        // marker says a reboot already happened since staging; otherwise another reboot is
        // requested.
        if (unfinished.Count > 0 && staging != StageResult.Staged && DriverSwitchMarker.RebootedSinceStaging())
        {
            Emit("ERROR: the driver switch did not complete after the reboot (" +
                 string.Join(", ", unfinished) + " still on an old or unknown package). " +
                 "Automatic live re-binding is disabled; manual driver recovery is required. The pending marker is retained.");
            return 1;
        }

        if (unfinished.Count > 0)
        {
            try
            {
                EnsureMarkerDirAcl();
                // Rewrites the marker with the first INF's embedded version and keeps the existing
                // re-selection flag, so only the version is refreshed.
                DriverSwitchMarker.Write(EmbeddedDriverVer(DriverInfs[0])?.ToString() ?? "",
                    DriverSwitchMarker.ReinstallFlagged());
            }
            catch (Exception ex)
            {
                Emit($"ERROR: could not refresh {DriverSwitchMarker.Path}: {ex.Message}");
                return 1;
            }
            Emit("driver switch not complete (" + string.Join(", ", unfinished) +
                 " still on the old package) — REBOOT required; the running driver was not touched");
            return 3010;
        }

        // Reached only when every checked service is bound at its embedded version, so deleting
        // packages of other versions does not remove the bound driver's own package.
        PurgeForeignPackages();
        if (DriverSwitchMarker.Exists())
        {
            // Clear returning false only produces a warning; the result stays 0.
            Emit(DriverSwitchMarker.Clear()
                ? "driver switch completed — pending marker removed"
                : $"warn: could not remove {DriverSwitchMarker.Path}");
        }
        return 0;
    }

    /// <summary>
    /// Make sure every bundled component is present in the store with the
    /// embedded version; missing components are staged.
    /// </summary>
    private static StageResult AddMissingComponents()
    {
        // Moves AllPresent to Staged to Failed and never back: Staged is set only from AllPresent,
        // so a later success cannot hide an earlier failure.
        StageResult staging = StageResult.AllPresent;
        string tempDir = ExtractPackage();
        try
        {
            foreach (string inf in DriverInfs)
            {
                Version embedded = EmbeddedDriverVer(inf);
                // An INF without a readable embedded version is neither checked nor staged.
                if (embedded is null) continue;

                string service = inf.Replace(".inf", "");
                bool present = false;
                // Each candidate file is read again here because the enumeration yields only names
                // and paths.
                foreach ((string _, string path) in EnumUsbipOemInfs())
                {
                    string content;
                    try { content = File.ReadAllText(path); }
                    catch { continue; }
                    // A package counts as present when its text mentions the service name anywhere
                    // and its DriverVer equals the embedded one.
                    if (content.IndexOf(service, StringComparison.OrdinalIgnoreCase) >= 0 &&
                        ParseDriverVer(content) == embedded)
                    {
                        present = true;
                        break;
                    }
                }

                if (!present)
                {
                    int rc = RunPnputil($"/add-driver \"{Path.Combine(tempDir, inf)}\"");
                    if (rc == 0 || rc == 259 || rc == 3010)
                    {
                        if (staging == StageResult.AllPresent)
                            staging = StageResult.Staged;
                        Emit($"{inf}: was missing from the store — staged (rc={rc})");
                    }
                    else
                    {
                        staging = StageResult.Failed;
                        Emit($"ERROR: {inf} was missing from the store and could not be staged (rc={rc})");
                    }
                }
            }
        }
        finally { TryDeleteDir(tempDir); }

        return staging;
    }

    /// <summary>
    /// DriverVer of the INF lying next to the binary that <paramref name="service"/>
    /// actually loads (from its ImagePath), or null when it cannot be determined.
    /// </summary>
    internal static Version BoundDriverVer(string service)
    {
        // Any registry or file error gives null, which callers treat as an unknown package.
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Services\{service}");
            if (key?.GetValue("ImagePath") is not string imagePath || imagePath.Length == 0)
            {
                return null;
            }

            // For example "\SystemRoot\System32\drivers\x.sys" drops its 12-character prefix and
            // is joined to the Windows directory, "\??\C:\dir\x.sys" becomes "C:\dir\x.sys", and a
            // relative "System32\drivers\x.sys" is joined to the Windows directory.
            string image = imagePath.Trim('"');
            // The path forms a service ImagePath takes: kernel (\SystemRoot\...),
            // NT (\??\C:\...) and relative to the Windows directory.
            if (image.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
                image = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), image.Substring(12));
            else if (image.StartsWith(@"\??\", StringComparison.OrdinalIgnoreCase))
                image = image.Substring(4);
            else if (!Path.IsPathRooted(image))
                image = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), image);

            string dir = Path.GetDirectoryName(image);
            if (dir is null) return null;
            // The INF must sit beside the binary and be named after the service; otherwise the
            // result is null.
            string infPath = Path.Combine(dir, service + ".inf");
            if (!File.Exists(infPath)) return null;
            return ParseDriverVer(File.ReadAllText(infPath));
        }
        catch { return null; }
    }

    /// <summary>
    /// Delete every usbip2 package in the store whose DriverVer is not one of
    /// the embedded versions.
    /// </summary>
    private static void PurgeForeignPackages()
    {
        // Versions to keep. If both INFs carry the same DriverVer the set holds a single entry.
        var ours = new HashSet<Version>();
        foreach (string inf in DriverInfs)
        {
            Version v = EmbeddedDriverVer(inf);
            if (v is not null) ours.Add(v);
        }
        int purged = 0;
        foreach ((string oem, string path) in EnumUsbipOemInfs())
        {
            Version v = null;
            // An INF that cannot be read or parsed keeps v null and is deleted.
            try { v = ParseDriverVer(File.ReadAllText(path)); }
            catch { /* unreadable INF: removal is still worthwhile */ }
            if (v is not null && ours.Contains(v)) continue; // our current generation

            // Neither /force nor /uninstall is passed here. A refusal only produces a warning and
            // is not counted, and the method reports nothing back to FinishSwitch.
            int rc = RunPnputil($"/delete-driver {oem}");
            if (rc == 0 || rc == 3010) purged++;
            else Emit($"warn: delete-driver {oem} returned rc={rc} — leftover stays published (ours is the one bound)");
        }
        Emit(purged > 0 ? $"removed {purged} leftover package(s)" : "no leftover packages found");
    }

    /// <summary>
    /// Null when the resource is missing or its text holds no parsable DriverVer.
    /// </summary>
    private static Version EmbeddedDriverVer(string inf)
    {
        var asm = typeof(DriverInstaller).Assembly;
        using var stream = asm.GetManifestResourceStream($"drivers/{inf}");
        if (stream is null) return null;
        using var reader = new StreamReader(stream);
        return ParseDriverVer(reader.ReadToEnd());
    }

    private static int Uninstall()
    {
        Emit("fennefen: uninstalling USB/IP drivers");

        // Uninstall removes every usbip2 package regardless of version. Failure outranks a reboot
        // request: Failed returns 1 even when a removal asked for a reboot.
        PurgeResult purged = PurgeExistingPackages(TryDetachAll("driver uninstall"));
        Emit(purged.Removed > 0 ? $"removed {purged.Removed} usbip2 driver package(s)" : "no usbip2 driver packages removed");
        if (purged.Failed) return 1;
        return purged.RebootNeeded ? 3010 : 0;
    }

    /// <summary>
    /// Read-only diagnostics: LIST the usbip2 driver packages in the store.
    /// </summary>
    private static int Status()
    {
        Emit("fennefen: installed usbip2 driver packages:");
        int found = 0;
        foreach ((string oem, string path) in EnumUsbipOemInfs())
        {
            Version v = null;
            try { v = ParseDriverVer(File.ReadAllText(path)); }
            catch { /* unreadable INF: report it without a version */ }
            // A package whose INF re-read fails or has no DriverVer is listed without a version.
            Emit($"  {oem}" + (v is not null ? $" (DriverVer {v})" : ""));
            found++;
        }
        Emit(found == 0 ? "  (none)" : $"  total: {found}");
        return 0;
    }

    /// <summary>
    /// Remove every published usbip2 driver package — the shared implementation
    /// behind install's purge and uninstall. When <paramref name="outcome"/> is
    /// not <see cref="DetachOutcome.Clear"/>, live devices were not ruled out
    /// and the packages are removed from their devices first (/uninstall);
    /// otherwise they are deleted outright (/force). A wedged device stack stops
    /// the purge.
    /// </summary>
    private static PurgeResult PurgeExistingPackages(DetachOutcome outcome)
    {
        // Only DetachOutcome.Clear allows the outright /force deletion; every other outcome uses
        // /uninstall.
        bool detached = outcome == DetachOutcome.Clear;
        Emit(detached
            ? "purge: nothing imported — deleting packages outright, no device wait"
            : "purge: live devices not ruled out — removing from devices first " +
               "(this can take minutes per package)");

        int removed = 0;
        bool failed = false;
        bool rebootNeeded = false;
        // The oem file list is taken once before iteration, but each package is classified and
        // deleted one at a time as the enumeration yields it.
        foreach ((string oem, string _) in EnumUsbipOemInfs())
        {
            int rc = detached
                ? RunPnputil($"/delete-driver {oem} /force")
                : RunPnputil($"/delete-driver {oem} /uninstall");
            // Only the /force path is retried, always with /uninstall; wedged codes (-805306369,
            // -2) and success are not retried.
            if (detached && rc != 0 && rc != 3010 && rc != -805306369 && rc != -2)
            {
                Emit($"delete-driver {oem} refused (rc={rc}) — retrying the other way");
                rc = detached
                    ? RunPnputil($"/delete-driver {oem} /uninstall")
                    : RunPnputil($"/delete-driver {oem} /force");
            }

            // 3010 counts as removed but marks a reboot as needed.
            if (rc == 0 || rc == 3010)
            {
                removed++;
                rebootNeeded |= rc == 3010;
            }
            else if (rc == -805306369 || rc == -2)
            {
                Emit($"warn: delete-driver {oem} hit the wedged device stack — skipping the rest of the purge. REBOOT and run the install again.");
                failed = true;
                break;
            }
            else
            {
                // Other errors mark the purge failed but the loop goes on to the next package.
                Emit($"ERROR: delete-driver {oem} returned rc={rc}");
                failed = true;
            }
        }
        return new PurgeResult(removed, failed, rebootNeeded);
    }

    /// <summary>
    /// Decides how PurgeExistingPackages deletes: Clear means no imported devices, so /force
    /// deletion is used.
    /// </summary>
    private enum DetachOutcome
    {
        Clear,
        Unknown,
    }

    /// <summary>
    /// Removed counts packages deleted with rc 0 or 3010.
    /// </summary>
    private readonly record struct PurgeResult(int Removed, bool Failed, bool RebootNeeded);

    /// <summary>
    /// Result of AddMissingComponents, ordered by severity.
    /// </summary>
    private enum StageResult
    {
        AllPresent,
        Staged,
        Failed,
    }

    /// <summary>
    /// What the install must do before (or instead of) adding the embedded
    /// packages.
    /// </summary>
    private enum DriverPlan
    {
        /// <summary>
        /// Every embedded version matched what the store holds.
        /// </summary>
        UpToDate,
        /// <summary>
        /// Some service had no published package, so the normal install adds it.
        /// </summary>
        Upgrade,
        /// <summary>
        /// Chosen when the probe reports no published VHCI interface, so the store can be cleaned
        /// before installing.
        /// </summary>
        PurgeFirst,
        /// <summary>
        /// Also the fallback for an unreadable embedded version and for an unknown probe result.
        /// </summary>
        StageForReboot,
        /// <summary>
        /// Our driver answers the VHCI, so FinishSwitch runs instead of an install.
        /// </summary>
        PurgeLeftovers,
        /// <summary>
        /// The marker shows a reboot since staging yet a foreign generation still answers.
        /// </summary>
        SwitchFailed
    }

    /// <summary>
    /// Evidence-driven read of the driver store. <paramref name="evidence"/> is
    /// a one-line account of what was found, for the install log.
    /// <para>
    /// When the store holds a different or unreadable version next to the
    /// embedded one, the live VHCI decides: ours answering finishes the switch,
    /// a foreign generation answering means staging for the next boot (or a
    /// failed switch after that reboot), no published interface allows a purge,
    /// and an unknown state stages without touching the store.
    /// </para>
    /// </summary>
    private static DriverPlan AssessInstalledDrivers(out string evidence)
    {
        // Each INF is examined in order, and any mismatch returns at once, so the second INF is
        // assessed only when the first was consistent.
        var asm = typeof(DriverInstaller).Assembly;
        // Starts at UpToDate and can only rise to Upgrade inside the loop; every other plan
        // returns directly.
        DriverPlan plan = DriverPlan.UpToDate;
        var lines = new List<string>();
        foreach (string inf in DriverInfs)
        {
            string service = inf.Replace(".inf", "");
            Version expected = null;
            using (var s = asm.GetManifestResourceStream($"drivers/{inf}"))
            {
                if (s is not null)
                {
                    using var r = new StreamReader(s);
                    expected = ParseDriverVer(r.ReadToEnd());
                }
            }
            // Without a known embedded version nothing can be compared, so the store is left alone
            // and the package is only staged.
            if (expected is null)
            {
                evidence = $"{service}: embedded DriverVer unreadable";
                return DriverPlan.StageForReboot;
            }

            var published = new List<Version>();
            bool anyUnreadable = false;
            // The enumeration is consumed to the end here, so unreadableInfs reflects this pass
            // when it is checked just below.
            foreach ((string _, string path) in EnumUsbipOemInfs())
            {
                string content;
                try { content = File.ReadAllText(path); }
                catch { anyUnreadable = true; continue; } // can't read it → can't prove it's ours
                // Only oem INFs whose text mentions this service are compared.
                if (content.IndexOf(service, StringComparison.OrdinalIgnoreCase) < 0) continue;
                Version v = ParseDriverVer(content);
                // A matching INF without a parsable DriverVer counts as unreadable rather than as
                // a different version.
                if (v is null) anyUnreadable = true; else published.Add(v);
            }

            // An INF the enumeration could not read may still name our service.
            if (unreadableInfs > 0) anyUnreadable = true;

            // Any published version other than the embedded one is a mismatch, even when the
            // embedded version is also present.
            bool differs = false;
            foreach (Version v in published)
            {
                if (v != expected) { differs = true; break; }
            }

            // For example, a store holding 1.0 and 2.0 with 2.0 embedded gives the detail "[1.0]
            // alongside embedded 2.0", and the VHCI probe then picks the plan.
            if (anyUnreadable || differs)
            {
                var others = new List<string>();
                foreach (Version v in published)
                    if (v != expected) others.Add(v.ToString());
                if (anyUnreadable) others.Add("unparseable");
                string detail = $"{service}: store has [{string.Join(", ", others)}] alongside embedded {expected}";

                // Probe codes follow VhciProbe: 0 ours, 1 no interface, 4 foreign, -1 or anything
                // else unknown.
                int vhci = VhciProbe();
                if (vhci == 0)
                {
                    evidence = detail + "; ours answers the VHCI";
                    return DriverPlan.PurgeLeftovers;
                }
                if (vhci == 4)
                {
                    // Both checks are required: a marker with no reboot since staging still means
                    // waiting for that reboot.
                    if (DriverSwitchMarker.Exists() && DriverSwitchMarker.RebootedSinceStaging())
                    {
                        evidence = detail + "; a foreign generation still answers after the reboot that followed staging";
                        return DriverPlan.SwitchFailed;
                    }
                    evidence = detail + "; a foreign generation answers the VHCI";
                    return DriverPlan.StageForReboot;
                }
                if (vhci == 1)
                {
                    evidence = detail + "; no interface published — purging to pin version";
                    return DriverPlan.PurgeFirst;
                }

                // Unknown VHCI state: do not touch the store at all, stage.
                evidence = detail + $"; VHCI state unknown (probe={vhci}) — not touching the store, staging";
                return DriverPlan.StageForReboot;
            }
            // No package for this service is published, so the plan becomes Upgrade, logged as
            // "<service> none→<version>".
            if (published.Count == 0)
            {
                plan = DriverPlan.Upgrade;
                lines.Add($"{service} none→{expected}");
            }
            else
            {
                lines.Add($"{service} {expected}");
            }
        }

        // The evidence lists one entry per INF, such as "usbip2_ude 1.2, usbip2_filter none→1.2".
        evidence = string.Join(", ", lines);
        return plan;
    }

    /// <summary>The embedded bundle, extracted to a fresh temp directory.</summary>
    private static string ExtractPackage()
    {
        // A GUID in "N" format keeps concurrent or leftover runs from sharing a directory.
        string tempDir = Path.Combine(Path.GetTempPath(), "fennefen-drv-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        var asm = typeof(DriverInstaller).Assembly;
        foreach (string f in DriverFiles)
        {
            using var s = asm.GetManifestResourceStream("drivers/" + f)
                ?? throw new FileNotFoundException("embedded driver resource missing: drivers/" + f);
            using var o = File.Create(Path.Combine(tempDir, f));
            s.CopyTo(o);
        }
        return tempDir;
    }

    /// <summary>
    /// Always the System32 copy under the Windows directory, so a different pnputil found on PATH
    /// is never used.
    /// </summary>
    private static string PnputilPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "pnputil.exe");

    /// <summary>
    /// Run pnputil.exe with <paramref name="args"/>, its output going to the log only. Returns
    /// pnputil's exit code (0 and 259 done, 3010 done after a reboot, -805306369 a wedged device
    /// stack), -2 when it did not finish within PnputilTimeout and was killed (the callers treat
    /// that as wedged too), and -1 when it could not be started.
    /// </summary>
    private static int RunPnputil(string args)
    {
        var r = ProcessRunner.Run(new ProcessStartInfo
        {
            FileName = PnputilPath(),
            Arguments = args,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        }, PnputilTimeout);
        if (!string.IsNullOrWhiteSpace(r.StdOut))
            LogOnly(r.StdOut.Trim());
        if (!string.IsNullOrWhiteSpace(r.StdErr))
            LogOnly(r.StdErr.Trim());
        if (r.TimedOut)
        {
            Emit($"warn: pnputil {args} did not finish in {PnputilTimeout.TotalMinutes:0} min — killed it");
            return -2;
        }
        if (r.StartError is not null)
        {
            Emit($"ERROR: could not run pnputil {args}: {r.StartError}");
            return -1;
        }
        return r.ExitCode;
    }

    /// <summary>
    /// True when the INF's [Version] section names one of our catalogs
    /// (usbip2_ude.cat or usbip2_filter.cat).
    /// </summary>
    internal static bool IsUsbipDriverInf(string content)
    {
        // Captures the body of the [Version] section, from its header up to the next line that
        // starts a section or the end of the text.
        Match version = Regex.Match(content, @"(?ims)^\s*\[Version\]\s*(.*?)(?=^\s*\[|\z)");
        if (!version.Success) return false;
        // Accepts an optional decorated key such as CatalogFile.NTamd64, surrounding spaces and a
        // trailing ";" comment. Any other catalog name means the INF is not ours.
        return Regex.IsMatch(version.Groups[1].Value,
            @"(?im)^\s*CatalogFile(?:\.[A-Za-z0-9]+)?\s*=\s*usbip2_(?:ude|filter)\.cat\s*(?:;.*)?$");
    }

    /// <summary>
    /// Number of <c>oem*.inf</c> files the last enumeration could not read
    /// (<see cref="int.MaxValue"/> when the INF directory itself was unreadable).
    /// </summary>
    private static int unreadableInfs;

    /// <summary>
    /// Every usbip2 driver package currently in the store, as (name, file)
    /// pairs — read straight from the <c>oem*.inf</c> files, no subprocess.
    /// </summary>
    private static IEnumerable<(string oem, string path)> EnumUsbipOemInfs()
    {
        // Because this is an iterator, the reset runs when enumeration begins, not when the method
        // is called, so a caller must finish enumerating before reading the counter.
        unreadableInfs = 0;
        string infDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
        string[] paths;
        try
        {
            paths = Directory.GetFiles(infDir, "oem*.inf");
        }
        catch
        {
            // Makes any later "> 0" test true; the enumeration then yields nothing.
            unreadableInfs = int.MaxValue; // unable to see the store = unable to prove anything
            yield break;
        }
        foreach (string path in paths)
        {
            string content;
            try
            {
                content = File.ReadAllText(path);
            }
            catch
            {
                // An unreadable file cannot be classified, so it is counted and skipped instead of
                // being yielded.
                unreadableInfs++;
                continue;
            }
            if (IsUsbipDriverInf(content))
                yield return (Path.GetFileName(path), path);
        }
    }

    /// <summary>
    /// Probe the live VHCI through the daemon executable: exit 0 = ours answers,
    /// 1 = interface not published, 4 = a foreign generation answers,
    /// -1 = the probe could not be run; anything else is an unknown state.
    /// </summary>
    internal static int VhciProbe()
    {
        // No executable gives -1, which the assessment treats as an unknown state.
        string exe = ServiceManager.Resolve();
        if (exe is null) return -1;

        var r = ProcessRunner.Run(new ProcessStartInfo
        {
            FileName = exe,
            Arguments = "vhci-status",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        }, TimeSpan.FromSeconds(10));
        if (!string.IsNullOrWhiteSpace(r.StdOut))
            LogOnly(r.StdOut.Trim());

        // A timeout or start failure gives -1 rather than a partial exit code; stderr is not
        // logged here.
        if (r.TimedOut || r.StartError is not null) return -1;
        return r.ExitCode;
    }

    /// <summary>
    /// Ask the daemon executable to detach every imported device before packages are removed
    /// (<paramref name="context"/> names the caller in the messages). Clear only when
    /// <c>detach-all</c> exits 0 within DetachTimeout, meaning nothing is left attached; no
    /// executable, a failure or a timeout leaves live devices possible, which is Unknown.
    /// </summary>
    private static DetachOutcome TryDetachAll(string context)
    {
        string? exe = ServiceManager.Resolve();
        if (exe is null)
        {
            Emit($"{context}: fennefen-win.exe not found — cannot detach imported devices first");
            return DetachOutcome.Unknown;
        }

        var r = ProcessRunner.Run(new ProcessStartInfo
        {
            FileName = exe,
            Arguments = "detach-all",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        }, DetachTimeout);
        if (!string.IsNullOrWhiteSpace(r.StdOut))
            LogOnly(r.StdOut.Trim());
        if (!string.IsNullOrWhiteSpace(r.StdErr))
            LogOnly(r.StdErr.Trim());
        if (!r.TimedOut && r.StartError is null && r.ExitCode == 0)
        {
            Emit($"{context}: every imported device detached");
            return DetachOutcome.Clear;
        }
        Emit(r.TimedOut
            ? $"{context}: detach-all did not finish in {DetachTimeout.TotalSeconds:0}s — live devices not ruled out"
            : $"{context}: detach-all returned rc={r.ExitCode} — live devices not ruled out");
        return DetachOutcome.Unknown;
    }

    /// <summary>
    /// Parse <c>DriverVer = mm/dd/yyyy, major.minor[.revision[.build]]</c> out of
    /// an INF's text; null when absent or malformed.
    /// </summary>
    internal static Version ParseDriverVer(string content)
    {
        // Multiline mode finds the first matching line anywhere in the text. For example
        // "DriverVer = <date>, 1.2.3" yields 1.2.3, while a trailing ";" comment after the version
        // makes the line fail to match.
        var m = Regex.Match(content, @"^\s*DriverVer\s*=\s*[^,\r\n]+,\s*([0-9]+(?:\.[0-9]+){1,3})\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        if (!m.Success) return null;
        // Version.TryParse rejects parts outside the Int32 range, such as an overlong digit run,
        // giving null.
        return Version.TryParse(m.Groups[1].Value, out Version v) ? v : null;
    }

    // ----- process helpers -----

    private static bool IsElevated()
    {
        // Any failure to read the current identity counts as not elevated.
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch { return false; }
    }

    private static int Fail(string message)
    {
        Emit("ERROR: " + message);
        return 1;
    }

    /// <summary>
    /// A console failure is caught so the message still reaches the log.
    /// </summary>
    private static void Emit(string message)
    {
        try
        {
            Console.Out.WriteLine(message);
            Console.Out.Flush();
        }
        catch { /* no console attached */ }
        LogOnly(message);
    }

    private static void LogOnly(string message)
    {
        try
        {
            // The log lives under the common application data folder, shared by all users, and the
            // directory is created on first use.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "fennefen");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "driver-install.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\r\n", Encoding.UTF8);
        }
        catch { /* logging is best-effort */ }
    }

    private static void TryDeleteDir(string dir)
    {
        // Deletes recursively; a failure is ignored and the directory stays behind.
        try { Directory.Delete(dir, true); }
        catch { /* temp leftovers are harmless */ }
    }
}
