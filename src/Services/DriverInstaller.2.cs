/*
 * Runs the driver command verbs from the console. "status" lists the usbip2 packages in the
 * Windows driver store with their DriverVer, while "install" and "uninstall" need administrator
 * rights. Install compares each embedded INF's DriverVer with the store copies to decide whether
 * to skip, add in place or purge first. It then writes the embedded .sys/.inf/.cat files to a temp
 * directory, runs pnputil /add-driver on each INF in DriverInfs order and deletes the directory
 * afterwards. Every message goes to the console and is appended to driver-install.log, and the
 * exit code is 0, 3010 (reboot needed), 1 (failure) or 5 (not elevated).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace Fennefen.Gui.Services;

[SupportedOSPlatform("windows")]
internal static partial class DriverInstaller
{
    // INFs installed in this order; DriverFiles lists the embedded files (.sys/.inf/.cat per INF).
    private static readonly string[] DriverInfs = { "usbip2_ude.inf", "usbip2_filter.inf" };

    /// <summary>
    /// ExtractPackage looks up each name as the resource "drivers/&lt;name&gt;" and throws on a
    /// missing one, so every name here must be embedded, and each INF in DriverInfs must appear
    /// here because Install points pnputil at the extracted copy.
    /// </summary>
    private static readonly string[] DriverFiles =
    {
        "usbip2_ude.sys", "usbip2_ude.inf", "usbip2_ude.cat",
        "usbip2_filter.sys", "usbip2_filter.inf", "usbip2_filter.cat",
    };

    private static readonly TimeSpan PnputilTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan DetachTimeout = TimeSpan.FromSeconds(20);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AttachConsole(int dwProcessId);

    public static int Run(string verb)
    {
        // Attach to the parent's console, if any, so output shows in a terminal.
        AttachConsole(-1);
        // status only reads files, so it is answered before the elevation check and works from a
        // non-elevated prompt.
        if (verb == "status")
        {
            return Status();
        }

        // Every other verb, including an unknown one, passes this check first, so a mistyped verb
        // from a non-elevated prompt reports missing rights (5) rather than the unknown-verb error
        // (1).
        if (!IsElevated())
        {
            Emit("ERROR: administrator rights are required (driver-store operations). Re-run from an elevated prompt.");
            return 5;
        }

        return verb switch
        {
            "install" => Install(),
            "uninstall" => Uninstall(),
            _ => Fail($"unknown driver verb '{verb}'"),
        };
    }

    private static int Install()
    {
        Emit("fennefen: installing USB/IP drivers");

        string assess;
        // UpToDate returns 0 here before anything is extracted, so an up-to-date machine never
        // touches pnputil.
        DriverPlan plan = AssessInstalledDrivers(out assess);
        switch (plan)
        {
            case DriverPlan.UpToDate:
                Emit($"drivers already up to date ({assess}) — nothing to do");
                return 0;
            case DriverPlan.Upgrade:
                Emit($"upgrading drivers in place ({assess}) — no purge needed");
                break;
            case DriverPlan.PurgeFirst:
                Emit($"conflicting/newer driver packages present ({assess}) — purging first");
                // The detach outcome picks the purge's first delete mode: Clear deletes with
                // /force, anything else starts with /uninstall.
                PurgeExistingPackages(TryDetachAll("driver purge"));
                break;
        }

        // Extraction happens before the try, so the finally block only deletes a directory that
        // was fully returned.
        string dir = ExtractPackage();
        try
        {
            bool ok = true;
            bool rebootNeeded = false;
            // Each INF is attempted even after an earlier one fails; ok never returns to true, so
            // one failure makes the whole install return 1.
            foreach (string inf in DriverInfs)
            {
                string infPath = Path.Combine(dir, inf);
                int rc = RunPnputil($"/add-driver \"{infPath}\" /install");
                // pnputil's 3010 is treated as success with a reboot pending; 0 and 259 below
                // count as plain success.
                if (rc == 3010)
                {
                    rebootNeeded = true;
                    Emit($"{inf}: installed, reboot required");
                }
                else if (rc == 0 || rc == 259)
                {
                    Emit($"{inf}: installed (rc={rc})");
                }
                else if (rc == unchecked((int)0xCFFFFFFF))
                {
                    // A bare /add-driver stages the package without touching devices;
                    // binding it completes after a reboot.
                    Emit($"{inf}: device stack wedged — staging the package without touching devices");
                    // Fallback for the code treated as a wedged stack; any of 0, 259 or 3010 from
                    // the bare add marks a reboot as needed, since binding only completes after
                    // one.
                    int stageRc = RunPnputil($"/add-driver \"{infPath}\"");
                    if (stageRc == 0 || stageRc == 259 || stageRc == 3010)
                    {
                        rebootNeeded = true;
                        Emit($"{inf}: staged in the driver store — REBOOT to finish binding it");
                    }
                    else
                    {
                        ok = false;
                        Emit($"ERROR: {inf} could not even be staged (rc={stageRc}) — reboot and install again");
                    }
                }
                else
                {
                    ok = false;
                    Emit($"ERROR: add-driver {inf} failed (rc={rc}) — redirection will not work until this succeeds");
                }
            }

            // A failure returns 1 even when an earlier INF also asked for a reboot.
            if (!ok)
            {
                return 1;
            }

            Emit(rebootNeeded ? "drivers installed — REBOOT required to complete" : "drivers installed");
            // The 3010 exit code is passed on, so callers can tell a pending reboot from a
            // completed install.
            return rebootNeeded ? 3010 : 0;
        }
        finally
        {
            TryDeleteDir(dir);
        }
    }

    /// <summary>Parses the DriverVer directive out of an INF (MM/DD/YYYY + up to 4-part version).</summary>
    internal static Version? ParseDriverVer(string inf)
    {
        // Multiline lets ^ and $ match per line and the first matching line wins; the version is
        // the part after the first comma and must have two to four dotted numeric parts, so
        // "DriverVer=01/02/2024,1.2.3" gives 1.2.3, while a lone "1" or a trailing comment on the
        // line gives null.
        var m = Regex.Match(
            inf,
            @"^\s*DriverVer\s*=\s*[^,\r\n]+,\s*([0-9]+(?:\.[0-9]+){1,3})\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        return m.Success && Version.TryParse(m.Groups[1].Value, out var v) ? v : null;
    }

    /// <summary>
    /// How an <c>install</c> should proceed.
    /// </summary>
    private enum DriverPlan
    {
        /// <summary>Every store copy matches the embedded DriverVer — nothing to do.</summary>
        UpToDate,
        /// <summary>A driver is not in the store yet — plain /add-driver installs it.</summary>
        Upgrade,
        /// <summary>A store copy differs from the embedded version, or something could not be read.</summary>
        PurgeFirst,
    }

    /// <summary>
    /// Reads each embedded driver's DriverVer, compares it with the usbip2 packages already in
    /// the driver store, and decides how to proceed, with a one-line summary for the log.
    /// </summary>
    private static DriverPlan AssessInstalledDrivers(out string summary)
    {
        var asm = typeof(DriverInstaller).Assembly;
        // plan only ever moves from UpToDate to Upgrade; any reason to purge returns PurgeFirst
        // immediately, skipping the remaining INFs.
        var plan = DriverPlan.UpToDate;
        var parts = new List<string>();

        foreach (string inf in DriverInfs)
        {
            // Store INFs are matched to this driver by a case-insensitive substring search for
            // this name, so an INF mentioning both driver names counts for both.
            string name = inf.Replace(".inf", "");
            Version? embedded = null;
            using (var s = asm.GetManifestResourceStream($"drivers/{inf}"))
            {
                if (s != null) using (var r = new StreamReader(s, detectEncodingFromByteOrderMarks: true))
                    embedded = ParseDriverVer(r.ReadToEnd());
            }
            // A missing resource or a missing or malformed DriverVer leaves embedded null, and the
            // install then purges because it cannot compare versions.
            if (embedded == null)
            {
                summary = $"{name}: embedded DriverVer unreadable";
                return DriverPlan.PurgeFirst;
            }

            var stored = new List<Version>();
            bool unassessable = false;
            // An unreadable store INF, or one without a parseable DriverVer, makes the state
            // unassessable, which also forces a purge.
            foreach (var (_, path) in EnumUsbipOemInfs())
            {
                string text;
                try { text = File.ReadAllText(path); }
                catch { unassessable = true; continue; }
                if (text.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }
                var v = ParseDriverVer(text);
                if (v == null) { unassessable = true; continue; }
                stored.Add(v);
            }

            bool mismatch = false;
            foreach (var v in stored)
            {
                if (v != embedded) { mismatch = true; break; }
            }
            // The summary lists only the store versions that differ from the embedded one, plus
            // "unparseable" when something could not be read.
            if (unassessable || mismatch)
            {
                var show = new List<string>();
                foreach (var v in stored) if (v != embedded) show.Add(v.ToString());
                if (unassessable) show.Add("unparseable");
                summary = $"{name}: store has [{string.Join(", ", show)}] " +
                          $"alongside embedded {embedded} — purging to pin version";
                return DriverPlan.PurgeFirst;
            }

            // With no store copy the plan becomes Upgrade and reads for example "usbip2_ude
            // none→1.2.3"; matching copies read "usbip2_ude 1.2.3" and leave the plan unchanged.
            if (stored.Count == 0)
            {
                plan = DriverPlan.Upgrade;
                parts.Add($"{name} none→{embedded}");
            }
            else
            {
                parts.Add($"{name} {embedded}");
            }
        }

        summary = string.Join(", ", parts);
        return plan;
    }

    private static int Uninstall()
    {
        Emit("fennefen: uninstalling USB/IP drivers");
        // The packages are removed whatever the detach reports.
        TryDetachAll("driver uninstall");
        // Unknown is passed whatever the detach reported, so uninstall always tries /uninstall
        // first and /force only as the retry.
        int removed = PurgeExistingPackages(DetachOutcome.Unknown);
        Emit(removed > 0 ? $"removed {removed} usbip2 driver package(s)" : "no usbip2 driver packages found");
        return 0;
    }

    private static int Status()
    {
        Emit("fennefen: installed usbip2 driver packages:");
        int found = 0;
        // Entries whose DriverVer cannot be read or parsed are still listed and counted, only
        // without a version.
        foreach (var (oem, path) in EnumUsbipOemInfs())
        {
            Version? ver = null;
            try { ver = ParseDriverVer(File.ReadAllText(path)); }
            catch { }
            Emit($"  {oem}" + (ver != null ? $" (DriverVer {ver})" : ""));
            found++;
        }

        Emit(found == 0 ? "  (none)" : $"  total: {found}");
        return 0;
    }

    /// <summary>
    /// Removes every usbip2 package already in the driver store and returns how many went.
    /// </summary>
    private static int PurgeExistingPackages(DetachOutcome detach)
    {
        bool clear = detach == DetachOutcome.Clear;
        Emit(clear
            ? "purge: nothing imported — deleting packages outright, no device wait"
            : "purge: live devices not ruled out — removing from devices first (this can take minutes per package)");
        int removed = 0;
        foreach (var (oem, _) in EnumUsbipOemInfs())
        {
            // Nothing imported → /delete-driver /force; otherwise /delete-driver /uninstall.
            // When that is refused, retry once the other way.
            int rc = clear
                ? RunPnputil($"/delete-driver {oem} /force")
                : RunPnputil($"/delete-driver {oem} /uninstall");
            // A refusal is retried once with the opposite flag, and the second result replaces the
            // first; 0, 3010 and the two codes treated as a wedged stack are never retried.
            if (rc != 0 && rc != 3010 &&
                rc != unchecked((int)0xCFFFFFFF) &&    // never retry under a wedged stack
                rc != -2)
            {
                Emit($"delete-driver {oem} refused (rc={rc}) — retrying the other way");
                rc = clear
                    ? RunPnputil($"/delete-driver {oem} /uninstall")
                    : RunPnputil($"/delete-driver {oem} /force");
            }

            // Only 0 and 3010 count as removed; a wedged code stops the loop and leaves the
            // remaining packages in the store.
            if (rc == 0 || rc == 3010)
            {
                removed++;
            }
            else if (rc == unchecked((int)0xCFFFFFFF) || rc == -2)
            {
                Emit($"warn: delete-driver {oem} hit the wedged device stack — skipping the rest of the purge. REBOOT and run the install again.");
                break;
            }
            else
            {
                Emit($"warn: delete-driver {oem} returned rc={rc}");
            }
        }

        return removed;
    }

    /// <summary>Lists the driver-store INFs (oemN.inf) that mention usbip2.</summary>
    private static IEnumerable<(string Oem, string Path)> EnumUsbipOemInfs()
    {
        // The INF folder under the Windows directory holds the oemN.inf copies published by the
        // driver store.
        string infDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "INF");
        string[] files;
        try
        {
            // If the folder cannot be listed the sequence is empty, so callers see no packages
            // rather than an error.
            files = Directory.GetFiles(infDir, "oem*.inf");
        }
        catch
        {
            yield break;
        }

        foreach (string f in files)
        {
            string text;
            try { text = File.ReadAllText(f); }
            catch { continue; }
            // Any oem INF containing "usbip2" anywhere in its text is included, regardless of
            // which driver it belongs to.
            if (text.IndexOf("usbip2", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The bare file name (for example "oem12.inf") is what /delete-driver takes; the
                // full path is for reading the file.
                yield return (Path.GetFileName(f), f);
            }
        }
    }

    /// <summary>Writes the embedded driver files into a fresh temp directory and returns it.</summary>
    private static string ExtractPackage()
    {
        // A fresh GUID in "N" format (32 hex digits, no hyphens) gives each run its own directory.
        string dir = Path.Combine(Path.GetTempPath(), "fennefen-drv-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var asm = typeof(DriverInstaller).Assembly;
        foreach (string file in DriverFiles)
        {
            // A missing resource throws out of ExtractPackage and out of Install, since the caller
            // does not catch it.
            using var s = asm.GetManifestResourceStream("drivers/" + file)
                ?? throw new FileNotFoundException("embedded driver resource missing: drivers/" + file);
            using var outFile = File.Create(Path.Combine(dir, file));
            s.CopyTo(outFile);
        }

        return dir;
    }

    private static string PnputilPath()
    {
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return Path.Combine(windows, "System32", "pnputil.exe");
    }

    /// <summary>
    /// Any failure to read the identity is treated as not elevated, so driver-store verbs are
    /// refused.
    /// </summary>
    private static bool IsElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }

    private static int Fail(string msg)
    {
        Emit("ERROR: " + msg);
        return 1;
    }

    /// <summary>
    /// Console errors are swallowed because there may be no attached console; the log write is
    /// still attempted.
    /// </summary>
    private static void Emit(string msg)
    {
        try
        {
            Console.Out.WriteLine(msg);
            Console.Out.Flush();
        }
        catch
        {
        }

        LogOnly(msg);
    }

    private static void LogOnly(string msg)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "fennefen");
            Directory.CreateDirectory(dir);
            // Each line carries a local-time timestamp and ends in CRLF, and the file is appended
            // to across runs.
            File.AppendAllText(
                Path.Combine(dir, "driver-install.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\r\n",
                Encoding.UTF8);
        }
        catch
        {
        }
    }

    private static void TryDeleteDir(string dir)
    {
        try
        {
            // A recursive delete whose failures are ignored, so a locked file leaves the temp
            // directory behind.
            Directory.Delete(dir, true);
        }
        catch
        {
        }
    }

    // How the detach before a purge ended.
    private enum DetachOutcome
    {
        /// <summary>Nothing is imported — packages can be deleted outright.</summary>
        Clear,
        /// <summary>Live devices could not be ruled out.</summary>
        Unknown,
    }
}
