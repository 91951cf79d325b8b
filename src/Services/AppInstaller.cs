/*
 * Installs, removes and reports on the Windows client from a console verb, using the process exit
 * code as the result. Install first stops the daemon service so its files can be replaced. It then
 * copies the embedded payload resources into the Program Files folder and runs SetupDriver.
 * SetupDriver installs the driver, asks the daemon to create its VHCI devnode, removes the legacy
 * broker service and secures the driver-state folder. External tools run through ProcessRunner
 * with per-call timeouts, and service states come from parsing `sc query` output. Every message
 * goes through Emit, which writes both to the console and to a log file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Fennefen.Gui.Services;

[SupportedOSPlatform("windows")]
internal static partial class AppInstaller
{
	/// <summary>
	/// RunTool falls back to this timeout when no timeout is passed. The other three apply to
	/// detach-all, to each `sc query`, and to the wait for the service to stop.
	/// </summary>
	private static readonly TimeSpan ToolTimeout = TimeSpan.FromSeconds(60);
	private static readonly TimeSpan DaemonVerbTimeout = TimeSpan.FromSeconds(20);
	private static readonly TimeSpan QueryTimeout = TimeSpan.FromSeconds(10);
	private static readonly TimeSpan ServiceStopTimeout = TimeSpan.FromSeconds(30);

	/// <summary>
	/// Run calls this with -1 to attach to the parent process's console, so Emit's console output
	/// reaches the prompt that launched the app. Its return value is ignored.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool AttachConsole(int dwProcessId);
	private static readonly string[] PayloadFiles = new[]
	{
		"fennefen-win.exe",
		"fennefen-core.dll",
	};
	private static string InstallDir => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
		"fennefen");

	private static string InstalledDaemon => Path.Combine(InstallDir, "fennefen-win.exe");

	/// <summary>
	/// Status is handled before the elevation check, so it works without admin rights. Every other
	/// verb returns 5 when not elevated. An unknown verb returns 1 through Fail.
	/// </summary>
	public static int Run(string verb)
	{
		AttachConsole(-1);

		if (verb == "status")
			return Status();
		if (!IsElevated())
		{
			Emit("ERROR: administrator rights are required (Program Files, driver store and SCM operations). Re-run from an elevated prompt.");
			return 5;
		}

		return verb switch
		{
			"install" => Install(),
			"uninstall" => Uninstall(),
			"setup-driver" => SetupDriver(),
			_ => Fail($"unknown app verb '{verb}'"),
		};
	}

	/// <summary>
	/// Continues only when the driver installer returns 0 or 3010. A vhci-ensure-node result of 3
	/// raises the result to 3010; for example, driver rc 0 plus vhci rc 3 returns 3010 with a
	/// reboot message. Any other vhci result only logs a warning. Any other driver result is logged
	/// as an error and returned unchanged, and one specific code gets a reboot-and-retry message
	/// instead.
	/// </summary>
	private static int SetupDriver()
	{
		Emit("fennefen: driver setup (driver store + VHCI devnode + state ACL)");
		int rc = DriverInstaller.Run("install");
		if (rc == 0 || rc == 3010)
		{
			// FindDaemon prefers the copy beside the running app over the installed copy. When it
			// returns null, the devnode step is skipped.
			string? daemon = FindDaemon();
			if (daemon != null)
			{
				int vrc = RunTool(daemon, "vhci-ensure-node");
				if (vrc == 3)
				{
					Emit("VHCI devnode ready, but an extra controller node remains until a restart — reboot required");
					rc = 3010;
				}
				else
				{
					Emit(vrc == 0
						? "VHCI devnode ready"
						: $"warn: vhci-ensure-node returned rc={vrc}" + (rc == 3010
							? " (expected until reboot)"
							: " — attach will try to create it itself"));
				}
			}
			else
			{
				Emit("warn: fennefen-win.exe not found next to the app or in Program Files — VHCI devnode will be created on first attach");
			}

			// These run for both 0 and 3010, so a reboot-pending setup still cleans up the broker
			// and secures the folder.
			RemoveLegacyBrokerService();
			EnsureStateDirAcl();
			Emit(rc == 3010
				? "driver setup complete — REBOOT required to finish"
				: "driver setup complete");
			return rc;
		}
		Emit(rc == -805306369
			? "ERROR: driver install stopped — reboot the machine and run the install again"
			: $"ERROR: driver install failed (rc={rc})");
		return rc;
	}

	/// <summary>
	/// The counterpart of Uninstall: the service is stopped so its files can be replaced, the
	/// embedded payload goes to the install dir, then the driver setup runs. Returns SetupDriver's
	/// result (0, 3010 reboot required, else failed).
	/// </summary>
	private static int Install()
	{
		Emit("fennefen: installing client (payload + drivers)");
		if (!HasEmbeddedPayload())
			return Fail("this build carries no embedded payload (local/dev build) — nothing to install");

		string sc = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.Windows),
			"System32", "sc.exe");
		// Any state other than stopped or not installed, including "unknown" after a query
		// timeout, triggers a stop attempt.
		string state = QueryService("fennefen-daemon");
		if (state != "stopped" && state != "not installed")
		{
			Emit($"stopping service fennefen-daemon ({state}) to replace its files");
			// The exit code of `sc stop` is ignored and the polling wait decides. If the wait
			// times out, install still goes on and only warns.
			RunTool(sc, "stop fennefen-daemon");
			if (!WaitForServiceStopped("fennefen-daemon", ServiceStopTimeout))
				Emit($"warn: fennefen-daemon did not stop within {ServiceStopTimeout.TotalSeconds:0}s — files in use may not be replaced");
		}

		int rc;
		// An exception from ExtractPayload or SetupDriver becomes result 1 through Fail. If
		// extraction throws, driver setup is never reached.
		try
		{
			ExtractPayload();
			Emit($"payload installed in {InstallDir}");
			rc = SetupDriver();
		}
		catch (Exception ex)
		{
			rc = Fail($"install failed: {ex.Message}");
		}
		if (rc == 0 || rc == 3010)
			Emit(rc == 3010 ? "install complete — REBOOT required to finish" : "install complete");
		return rc;
	}

	/// <summary>
	/// Create or re-secure the driver-state folder that holds the pending driver-switch marker
	/// (DriverSwitchMarker.Dir): only SYSTEM and Administrators may change it. A failure is only
	/// a warning; the marker writes check the folder again.
	/// </summary>
	private static void EnsureStateDirAcl()
	{
		try
		{
			DriverSwitchMarker.EnsureDirectorySecurity();
			Emit($"driver-state folder secured: {DriverSwitchMarker.Dir}");
		}
		catch (Exception ex)
		{
			Emit($"warn: could not secure {DriverSwitchMarker.Dir}: {ex.Message}");
		}
	}

	private static string? FindDaemon()
	{
		string sibling = Path.Combine(AppContext.BaseDirectory, "fennefen-win.exe");
		if (File.Exists(sibling)) return sibling;
		if (File.Exists(InstalledDaemon)) return InstalledDaemon;
		return null;
	}

	private static void RemoveLegacyBrokerService()
	{
		// Anything other than "not installed", including "unknown", leads to stop and delete
		// attempts whose exit codes are only echoed, not checked.
		if (QueryService("fennefen-broker") == "not installed") return;
		Emit("removing legacy broker service (no longer used)");
		string sc = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.Windows),
			"System32", "sc.exe");
		RunTool(sc, "stop fennefen-broker");
		RunTool(sc, "delete fennefen-broker");
	}

	/// <summary>
	/// Always returns 0, because every step is best-effort. The daemon verbs run only when the
	/// installed daemon exists, and detach-all gets the shorter DaemonVerbTimeout. The
	/// DriverInstaller result is not checked.
	/// </summary>
	private static int Uninstall()
	{
		Emit("fennefen: uninstalling client (services + drivers + payload)");

		if (File.Exists(InstalledDaemon))
		{
			RunTool(InstalledDaemon, "detach-all", DaemonVerbTimeout);
			RunTool(InstalledDaemon, "service-uninstall");
			RunTool(InstalledDaemon, "uninstall");
			Emit("services deregistered (best-effort)");
		}
		else
		{
			Emit("no installed payload found — skipping service deregistration");
		}

		DriverInstaller.Run("uninstall");

		// Counts files whose deletion threw, usually because they are in use. It changes only the
		// final message, not the return value.
		int skipped = 0;
		foreach (string file in PayloadFiles)
		{
			string dst = Path.Combine(InstallDir, file);
			try
			{
				if (File.Exists(dst))
					File.Delete(dst);
			}
			catch (Exception ex)
			{
				skipped++;
				Emit($"warn: could not delete {dst}: {ex.Message}");
			}
		}
		// Best-effort: drop the install dir if it's now empty.
		try
		{
			// The directory goes only when nothing at all is left in it, so undeletable or
			// unrelated files keep it. Errors are swallowed.
			if (Directory.Exists(InstallDir) && Directory.GetFileSystemEntries(InstallDir).Length == 0)
				Directory.Delete(InstallDir);
		}
		catch { }

		Emit(skipped == 0 ? "uninstall complete" : "uninstall complete (some files remain in use)");
		return 0;
	}

	private static int Status()
	{
		Emit("fennefen: app status");
		Emit("  embedded payload: " + (HasEmbeddedPayload() ? "present" : "absent (local/dev build)"));
		foreach (string file in PayloadFiles)
		{
			string path = Path.Combine(InstallDir, file);
			if (File.Exists(path))
			{
				// Stays empty when reading version info throws or no FileVersion exists, and then
				// the "(v…)" suffix is left out.
				string version = "";
				try
				{
					version = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion ?? "";
				}
				catch { }
				Emit($"  {path}: installed{(version.Length > 0 ? " (v" + version + ")" : "")}");
			}
			else
			{
				Emit($"  {path}: NOT installed");
			}
		}

		Emit("  service fennefen-broker: " + QueryService("fennefen-broker"));
		Emit("  service fennefen-daemon: " + QueryService("fennefen-daemon"));
		return 0;
	}

	/// <summary>
	/// True only when every payload file has a resource. Each stream is opened just to test for it
	/// and is disposed at once.
	/// </summary>
	internal static bool HasEmbeddedPayload()
	{
		Assembly asm = typeof(AppInstaller).Assembly;
		foreach (string file in PayloadFiles)
		{
			using Stream? stream = asm.GetManifestResourceStream("payload/" + file);
			if (stream == null)
				return false;
		}
		return true;
	}

	/// <summary>
	/// The first pair checks the Program Files install. The portable variants check the folder the
	/// app runs from.
	/// </summary>
	internal static bool PayloadInstalled()
		=> PayloadInstalledIn(InstallDir);

	internal static bool PayloadInstalledPortable()
		=> PayloadInstalledIn(AppContext.BaseDirectory);

	/// <summary>
	/// Checks existence only. PayloadUpToDateIn compares contents.
	/// </summary>
	internal static bool PayloadInstalledIn(string dir)
	{
		foreach (string file in PayloadFiles)
			if (!File.Exists(Path.Combine(dir, file)))
				return false;
		return true;
	}

	internal static bool PayloadUpToDate()
		=> PayloadUpToDateIn(InstallDir);

	internal static bool PayloadUpToDatePortable()
		=> PayloadUpToDateIn(AppContext.BaseDirectory);

	/// <summary>
	/// Hashes each embedded resource and the matching file on disk with SHA-256 over the whole
	/// stream. The first missing file or differing hash returns false.
	/// </summary>
	internal static bool PayloadUpToDateIn(string dir)
	{
		Assembly asm = typeof(AppInstaller).Assembly;
		foreach (string file in PayloadFiles)
		{
			string path = Path.Combine(dir, file);
			if (!File.Exists(path)) return false;
			using Stream? stream = asm.GetManifestResourceStream("payload/" + file);
			using SHA256 sha = SHA256.Create();
			byte[] embedded = sha.ComputeHash(stream!);
			byte[] installed;
			using (var fs = File.OpenRead(path))
			using (SHA256 fileSha = SHA256.Create())
				installed = fileSha.ComputeHash(fs);
			if (!embedded.SequenceEqual(installed)) return false;
		}
		return true;
	}

	private static void ExtractPayload()
	{
		Directory.CreateDirectory(InstallDir);
		foreach (string file in PayloadFiles)
			ExtractResourceTo(file, Path.Combine(InstallDir, file));
	}

	/// <summary>
	/// Copies into destPath + ".new" and then moves it over destPath with overwrite, so the target
	/// is replaced only after the full copy succeeds. A missing resource throws
	/// FileNotFoundException before anything is written.
	/// </summary>
	internal static void ExtractResourceTo(string resourceFile, string destPath)
	{
		using Stream stream = typeof(AppInstaller).Assembly
			.GetManifestResourceStream("payload/" + resourceFile)
			?? throw new FileNotFoundException($"embedded resource missing: payload/{resourceFile}");

		string? dir = Path.GetDirectoryName(destPath);
		if (!string.IsNullOrEmpty(dir))
			Directory.CreateDirectory(dir);

		string temp = destPath + ".new";
		using (FileStream fs = File.Create(temp))
			stream.CopyTo(fs);
		File.Move(temp, destPath, overwrite: true);
	}

	/// <summary>
	/// Echoes the tool's non-blank stdout and stderr through Emit and warns on timeout or start
	/// error. It returns ExitCode in every case, so callers decide what a failure means.
	/// </summary>
	private static int RunTool(string fileName, string arguments, TimeSpan? timeout = null)
	{
		var psi = new System.Diagnostics.ProcessStartInfo
		{
			FileName = fileName,
			Arguments = arguments,
		};
		ProcessRunner.Result r = ProcessRunner.Run(psi, timeout ?? ToolTimeout);
		if (!string.IsNullOrWhiteSpace(r.StdOut)) Emit(r.StdOut);
		if (!string.IsNullOrWhiteSpace(r.StdErr)) Emit(r.StdErr);
		if (r.TimedOut)
			Emit($"warn: {Path.GetFileName(fileName)} {arguments} did not finish in {(timeout ?? ToolTimeout).TotalSeconds:0}s — killed it, continuing");
		else if (r.StartError != null)
			Emit($"ERROR: failed to run {Path.GetFileName(fileName)} {arguments}: {r.StartError}");
		return r.ExitCode;
	}

	/// <summary>
	/// Polls every 500 ms until the service is stopped or not installed. The deadline is checked
	/// after each query, so at least one query runs even with a zero timeout.
	/// </summary>
	private static bool WaitForServiceStopped(string name, TimeSpan timeout)
	{
		DateTime deadline = DateTime.UtcNow + timeout;
		while (true)
		{
			string state = QueryService(name);
			if (state == "stopped" || state == "not installed")
				return true;
			if (DateTime.UtcNow >= deadline)
				return false;
			System.Threading.Thread.Sleep(500);
		}
	}

	/// <summary>
	/// A non-zero sc exit yields "unknown" on timeout and "not installed" otherwise. On success,
	/// the last space-separated token of the STATE line is returned in lowercase; for example,
	/// "STATE : 4 RUNNING" gives "running". Without a STATE line it returns "installed".
	/// </summary>
	internal static string QueryService(string name)
	{
		string sc = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.Windows),
			"System32", "sc.exe");
		var psi = new System.Diagnostics.ProcessStartInfo
		{
			FileName = sc,
			Arguments = "query " + name,
			UseShellExecute = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			CreateNoWindow = true,
		};
		ProcessRunner.Result r = ProcessRunner.Run(psi, QueryTimeout);
		if (r.ExitCode != 0)
			return r.TimedOut ? "unknown" : "not installed";
		foreach (string line in r.StdOut.Split('\n'))
		{
			string trimmed = line.Trim();
			if (trimmed.StartsWith("STATE", StringComparison.OrdinalIgnoreCase))
			{
				int idx = trimmed.LastIndexOf(' ');
				if (idx > 0)
					return trimmed[(idx + 1)..].Trim().ToLowerInvariant();
			}
		}
		return "installed";
	}

	/// <summary>
	/// Any exception while reading the identity counts as not elevated, so Run refuses the
	/// privileged verbs.
	/// </summary>
	private static bool IsElevated()
	{
		try
		{
			using var id = WindowsIdentity.GetCurrent();
			return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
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
	/// Writes to the console and appends a timestamped line to app-install.log under the common
	/// application data folder. Each sink's failure is swallowed on its own, so Emit never throws
	/// and one sink failing does not block the other.
	/// </summary>
	private static void Emit(string msg)
	{
		try
		{
			Console.Out.WriteLine(msg);
			Console.Out.Flush();
		}
		catch { }
		try
		{
			string dir = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				"fennefen");
			Directory.CreateDirectory(dir);
			File.AppendAllText(
				Path.Combine(dir, "app-install.log"),
				$"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}\r\n",
				Encoding.UTF8);
		}
		catch { }
	}
}
