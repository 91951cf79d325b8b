/*
 * Lists, adds and removes autostart bus ids by running the daemon binary's autostart subcommands
 * with --system in service mode or --user otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Fennefen.Gui.Services;

public sealed class AutostartManager
{
	/// <summary>
	/// Returns an empty list when the binary is missing or anything throws. Otherwise it gives one
	/// trimmed, non-empty output line per entry, after reading all output and waiting up to 2 s for
	/// exit.
	/// </summary>
	public async Task<IReadOnlyList<string>> ListAsync(bool serviceMode)
	{
		string? exe = ServiceController.FindDaemonBinary();
		if (exe == null) return Array.Empty<string>();

		var psi = new ProcessStartInfo
		{
			FileName = exe,
			Arguments = serviceMode ? "autostart-list --system" : "autostart-list --user",
			UseShellExecute = false,
			CreateNoWindow = true,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
		};

		var result = new List<string>();
		try
		{
			using var p = Process.Start(psi) ?? throw new InvalidOperationException("Process.Start returned null");
			string output = await p.StandardOutput.ReadToEndAsync();
			await Task.Run(() => p.WaitForExit(2000));
			foreach (string line in output.Split('\n'))
			{
				string trimmed = line.Trim();
				if (trimmed.Length > 0) result.Add(trimmed);
			}
		}
		catch { }

		return result;
	}

	public Task<int> AddAsync(string busid, bool serviceMode)
		=> RunAsync("autostart-add", busid, serviceMode);

	public Task<int> RemoveAsync(string busid, bool serviceMode)
		=> RunAsync("autostart-remove", busid, serviceMode);

	/// <summary>
	/// Service mode starts through the shell with the "runas" verb to request elevation. Stderr
	/// then cannot be redirected, so an error reports only the exit code. A non-zero exit throws
	/// InvalidOperationException, so when the call returns, the value is 0.
	/// </summary>
	private async Task<int> RunAsync(string sub, string busid, bool serviceMode)
	{
		string? exe = ServiceController.FindDaemonBinary();
		if (exe == null) throw new System.IO.FileNotFoundException("daemon binary not found");

		string modeFlag = serviceMode ? "--system" : "--user";

		var psi = new ProcessStartInfo
		{
			FileName = exe,
			UseShellExecute = serviceMode,
			Verb = serviceMode ? "runas" : "",
			CreateNoWindow = !serviceMode,
			WindowStyle = ProcessWindowStyle.Hidden,
			RedirectStandardError = !serviceMode,
		};
		psi.ArgumentList.Add(sub);
		psi.ArgumentList.Add(modeFlag);
		psi.ArgumentList.Add(busid);

		return await Task.Run(() =>
		{
			using var p = Process.Start(psi) ?? throw new InvalidOperationException("Process.Start returned null");
			string stderr = serviceMode ? "" : p.StandardError.ReadToEnd();
			p.WaitForExit();
			if (p.ExitCode != 0)
			{
				string detail = stderr.Trim();
				throw new InvalidOperationException(detail.Length > 0 ? detail : $"{sub} exited with code {p.ExitCode}");
			}
			return p.ExitCode;
		});
	}
}
