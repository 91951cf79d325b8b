/*
 * Checks ServiceController and DriverSwitchMarker against small shell scripts and marker paths in
 * a temporary folder. SetEnv records each variable's first value so Dispose can restore it. Script
 * writes an executable script that the service runs in place of a system tool. Dispose also clears
 * the static marker overrides before it removes the folder.
 */
using Fennefen.Gui.Services;
using Xunit;

namespace Fennefen.Gui.Tests;

public sealed class ServicesTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("fennefen-tests-").FullName;
    private readonly Dictionary<string, string?> _savedEnv = new();

    public void Dispose()
    {
        foreach (var (name, value) in _savedEnv)
            Environment.SetEnvironmentVariable(name, value);
        DriverSwitchMarker.PathOverride = null;
        DriverSwitchMarker.BootIdOverride = null;
        Directory.Delete(_dir, recursive: true);
    }

    private void SetEnv(string name, string? value)
    {
        // TryAdd keeps the first saved value, so setting a variable twice still restores the value
        // it had before the test.
        _savedEnv.TryAdd(name, Environment.GetEnvironmentVariable(name));
        Environment.SetEnvironmentVariable(name, value);
    }

    private string Script(string relativePath, string body)
    {
        string path = Path.Combine(_dir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    // SpecialFolder.Windows is "" here, so the code runs "System32/sc.exe", which .NET finds
    // through PATH.
    [Theory]
    [InlineData("svc-RUNNING", ServiceController.Status.Running)]
    [InlineData("svc-START_PENDING", ServiceController.Status.Starting)]
    [InlineData("svc-STOP_PENDING", ServiceController.Status.Stopping)]
    [InlineData("svc-STOPPED", ServiceController.Status.Stopped)]
    [InlineData("usbip2_ude", ServiceController.Status.NotInstalled)]
    public void QueryStatus_maps_the_STATE_line_and_the_not_registered_exit(string name, ServiceController.Status expected)
    {
        // Names starting with svc- print a STATE line whose last word is the name minus that
        // prefix, such as RUNNING for svc-RUNNING. Any other name exits with 1060, which the last
        // case expects to map to NotInstalled.
        Script("System32/sc.exe", """
            case "$2" in
              svc-*) echo "SERVICE_NAME: $2"; echo "        STATE              : 4  ${2#svc-}"; exit 0 ;;
            esac
            echo "[SC] EnumQueryServicesStatus:OpenService FAILED 1060:"
            exit 1060
            """);
        // Prepended so this script is found before anything else on PATH.
        SetEnv("PATH", _dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

        Assert.Equal(expected, ServiceController.QueryStatus(name));
    }

    [Theory]
    [InlineData(0, VhciHealth.Ok)]
    [InlineData(4, VhciHealth.RebootRequired)]
    [InlineData(1, VhciHealth.Absent)]
    public void VhciHealthCheck_maps_the_vhci_status_exit_code(int exitCode, VhciHealth expected)
    {
        // The script exits with the given code only when its first argument is vhci-status, and
        // with 99 otherwise.
        SetEnv("FENNEFEN_DAEMON", Script("daemon", $"[ \"$1\" = vhci-status ] && exit {exitCode}; exit 99"));

        Assert.Equal(expected, new ServiceController().VhciHealthCheck());
    }

    [Fact]
    public void DriverSwitchMarker_reads_back_the_written_version()
    {
        DriverSwitchMarker.PathOverride = Path.Combine(_dir, "state", "pending");
        // The state folder does not exist yet, so the read-back needs Write to create it.
        DriverSwitchMarker.Write("2.0.1.7", reinstallFlagged: true);

        Assert.Equal("2.0.1.7", DriverSwitchMarker.StagedVersion());
    }

    [Fact]
    public void DriverSwitchMarker_sees_a_reboot_only_after_the_boot_id_changes()
    {
        DriverSwitchMarker.PathOverride = Path.Combine(_dir, "pending");
        // Staged under boot id 41. The same id means no reboot, and 42 counts as one.
        DriverSwitchMarker.BootIdOverride = 41;
        DriverSwitchMarker.Write("2.0", reinstallFlagged: false);
        Assert.False(DriverSwitchMarker.RebootedSinceStaging());

        DriverSwitchMarker.BootIdOverride = 42;
        Assert.True(DriverSwitchMarker.RebootedSinceStaging());
    }

    [Fact]
    public void DriverSwitchMarker_Clear_removes_the_marker()
    {
        DriverSwitchMarker.PathOverride = Path.Combine(_dir, "pending");
        DriverSwitchMarker.Write("2.0", reinstallFlagged: false);

        // Clear returns true after removing the marker, and afterwards no version is reported.
        Assert.True(DriverSwitchMarker.Clear());
        Assert.False(DriverSwitchMarker.Exists());
        Assert.Null(DriverSwitchMarker.StagedVersion());
    }
}
