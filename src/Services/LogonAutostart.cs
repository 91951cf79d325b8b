/*
 * Manages the per-user Run entry that starts the GUI with --tray at logon, plus a one-time
 * initialization flag under the user's settings key. InitializeUser decides once per user whether
 * to turn autostart on. MigrateLegacy swaps the old value name for the current one, and Enable and
 * Disable write or remove the entry. Enable and Disable both set the initialization flag, so
 * InitializeUser never overrides an explicit user choice later.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Fennefen.Gui.Services;

// Per-user logon autostart through the HKCU Run key.
public static class LogonAutostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string SettingsSubKey = @"Software\fennefen\UserSettings";
    private const string Initialized = "LogonAutostartInitialized";
    private const string CurrentToken = "fennefen";
    private const string LegacyToken = "fennefen-gui";

    public static bool RestoreAfterUpgrade() => Enable();

    // Runs once per user: a first run enables autostart, while an existing
    // installation (config or an interactive launch in the log) keeps the
    // user's current choice.
    public static bool InitializeUser()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(SettingsSubKey);
            if (key == null) return false;
            // Once the flag exists, nothing is changed, whatever the Run key holds.
            if (key.GetValue(Initialized) != null) return true;
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dir = Path.Combine(appData, "fennefen");
            string logPath = Path.Combine(dir, "gui.log");
            // A config.ini, or a gui.log line that shows an interactive launch, marks an existing
            // installation, and its current Run state is kept as it is.
            bool priorInstallation = !string.IsNullOrEmpty(appData) &&
                (File.Exists(Path.Combine(dir, "config.ini")) ||
                 File.Exists(logPath) && File.ReadLines(logPath).Any(IsInteractiveLaunchLog));
            // On a first run, autostart is enabled unless it is already present. If Enable fails,
            // the flag is not written, so the next start tries again.
            if (!priorInstallation && !IsEnabled() && !Enable())
                return false;
            key.SetValue(Initialized, 1, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception x)
        {
            Logger.LogException("LogonAutostart.InitializeUser", x);
            return false;
        }
    }

    /// <summary>
    /// Matches a launch with no arguments, or one whose argument list contains --tray. For example,
    /// "Main: argv = [--tray]" matches and "Main: argv = [--foo]" does not.
    /// </summary>
    internal static bool IsInteractiveLaunchLog(string line) =>
        line.Contains("Main: argv = []", StringComparison.Ordinal) ||
            (line.Contains("Main: argv = [", StringComparison.Ordinal) &&
             line.Contains("--tray", StringComparison.Ordinal));

    // Replaces the legacy Run entry with the current one (--tray).
    public static void MigrateLegacy()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (key?.GetValue(LegacyToken) is null) return;
            // Adds the current entry only when it is missing, so an existing current value is not
            // rewritten.
            if (key.GetValue(CurrentToken) is null) Enable();
            key.DeleteValue(LegacyToken, false);
            Logger.Log("LogonAutostart: legacy '{0}' Run entry replaced by '{1}' (--tray)",
                LegacyToken, CurrentToken);
        }
        catch (Exception x) { Logger.LogException("LogonAutostart.MigrateLegacy", x); }
    }

    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Either value name counts, so an unmigrated legacy entry still reads as enabled.
            return key?.GetValue(CurrentToken) != null
                || key?.GetValue(LegacyToken) != null;
        }
        catch (Exception x)
        {
            Logger.LogException("LogonAutostart.IsEnabled", x);
            return false;
        }
    }

    // `--tray` marks the launch as autostart-initiated.
    public static bool Enable()
    {
        try
        {
            string exePath = System.Environment.ProcessPath ?? "";
            if (string.IsNullOrEmpty(exePath)) return false;
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            if (run == null) return false;
            // The executable path is quoted so that a path with spaces stays a single argument.
            run.SetValue(CurrentToken, "\"" + exePath + "\" --tray",
                RegistryValueKind.String);
            using var settings = Registry.CurrentUser.CreateSubKey(SettingsSubKey);
            settings?.SetValue(Initialized, 1, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception x)
        {
            Logger.LogException("LogonAutostart.Enable", x);
            return false;
        }
    }

    public static bool Disable()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                RunKey,
                true);
            if (key?.GetValue(CurrentToken) != null)
                key.DeleteValue(CurrentToken, false);
            if (key?.GetValue(LegacyToken) != null)
                key.DeleteValue(LegacyToken, false);
            // Setting the flag records the opt-out, so InitializeUser will not turn autostart back
            // on.
            using var settings = Registry.CurrentUser.CreateSubKey(SettingsSubKey);
            settings?.SetValue(Initialized, 1, RegistryValueKind.DWord);
            return true;
        }
        catch (Exception x)
        {
            Logger.LogException("LogonAutostart.Disable", x);
            return false;
        }
    }
}
