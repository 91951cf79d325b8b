using System.Diagnostics;
using System.Runtime.CompilerServices;
using Avalonia.Headless.XUnit;
using Fennefen.Gui.Localization;
using Fennefen.Gui.Models;
using Fennefen.Gui.Services;
using Fennefen.Gui.ViewModels;
using Xunit;

namespace Fennefen.Gui.Tests;

/// <summary>
/// The program's own DaemonClient and MainWindowViewModel against the stand-in daemon
/// (stubs/fennefen-daemon), started for each test on a pipe of its own with a small inventory.
/// </summary>
public sealed class DaemonStandInTests : IDisposable
{
    private readonly TempConfigDirs _dirs = new();
    /// <summary>
    /// Twelve hex digits of a fresh GUID keep the pipes of concurrent test instances apart.
    /// </summary>
    private readonly string _pipe = "fennefen-test-" + Guid.NewGuid().ToString("N")[..12];
    /// <summary>
    /// Saved before the constructor changes them. The override variable and MinAgeBeforeDetach are
    /// process-wide, so Dispose writes both back.
    /// </summary>
    private readonly string? _savedPipe = Environment.GetEnvironmentVariable("FENNEFEN_PIPE_OVERRIDE");
    private readonly TimeSpan _savedMinAge = DeviceModel.MinAgeBeforeDetach;
    private readonly Process _daemon;
    private readonly List<DaemonClient> _clients = new();

    public DaemonStandInTests()
    {
        string inventory = Path.Combine(_dirs.Root, "inventory.json");
        // handover: true is what makes the cards report HandoverSupported, which the handover test
        // relies on.
        File.WriteAllText(inventory, """
            { "127.0.0.1:3240": { "handover": true, "devices": [
                { "busid": "1-1", "vid": "0x0483", "pid": "0x374b", "manufacturer": "STMicroelectronics",
                  "product": "ST-LINK/V2.1", "serial": "0668FF30", "alias": "1-3", "tags": "client-reset",
                  "name": "Bench board A" },
                { "busid": "1-2", "vid": 1027, "pid": "24577", "manufacturer": "FTDI", "product": "FT232R USB UART",
                  "serial": "A50285BI", "alias": "1-4", "tags": "", "name": "" } ] } }
            """);
        // The test project references the stand-in, so it is built beside this assembly.
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "fennefen-daemon.dll"),
                     "daemon", "--pipe", _pipe, "--inventory", inventory })
            psi.ArgumentList.Add(arg);
        // A per-test state folder inside the temp root, removed with it on Dispose.
        psi.Environment["FENNEFEN_STUB_STATE"] = Path.Combine(_dirs.Root, "stub-state");
        _daemon = Process.Start(psi)!;
        // Reading stdout asynchronously keeps the redirected pipe drained, so the daemon cannot
        // block on a full output buffer.
        _daemon.BeginOutputReadLine();
        // Set after the daemon starts, because the daemon takes its pipe from --pipe. The variable
        // is for the DaemonClient instances made in this process, as the first test checks through
        // PipeName.
        Environment.SetEnvironmentVariable("FENNEFEN_PIPE_OVERRIDE", _pipe);
    }

    public void Dispose()
    {
        // UserExplicitStop keeps the view models' reconnect tick off the closed clients.
        foreach (var client in _clients)
        {
            client.UserExplicitStop = true;
            client.Dispose();
        }
        _daemon.Kill();
        // Waiting for exit first ensures the daemon has let go of its socket. On Unix, .NET names
        // that socket CoreFxPipe_ plus the pipe name, inside the temp folder.
        _daemon.WaitForExit();
        _daemon.Dispose();
        // The killed daemon leaves its pipe's socket file behind.
        File.Delete(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + _pipe));
        Environment.SetEnvironmentVariable("FENNEFEN_PIPE_OVERRIDE", _savedPipe);
        DeviceModel.MinAgeBeforeDetach = _savedMinAge;
        // Last, so the root with its inventory and state is deleted only after the daemon has
        // exited.
        _dirs.Dispose();
    }

    private DaemonClient NewClient(ConfigManager config)
    {
        var client = new DaemonClient(config);
        _clients.Add(client);
        return client;
    }

    // As App.cs builds it: the loaded ConfigManager shared by a DaemonClient, a ThemeManager and
    // the view model; the client then connects and the view model runs its connect sequence.
    private async Task<MainWindowViewModel> ConnectedViewModel()
    {
        var config = new ConfigManager();
        config.Load();
        // The config is loaded before the view model is built, so servers written by
        // ConfigureBench are already in the model.
        var client = NewClient(config);
        var vm = new MainWindowViewModel(config, client, new ThemeManager(config));
        await client.StartAsync();
        Assert.True(client.IsConnected);
        return vm;
    }

    // A view model with the configured server "bench" listed, and its card 1-1.
    private async Task<(MainWindowViewModel Vm, DeviceModel Card)> ConnectedWithBench()
    {
        var vm = await ConnectedViewModel();
        // Two is the inventory's device count, so this waits for the full list. It needs
        // ConfigureBench to have run first.
        await Until(() => vm.Devices.Count == 2);
        return (vm, vm.Devices.Single(d => d.Busid == "1-1"));
    }

    private static void ConfigureBench(TempConfigDirs dirs) =>
        TempConfigDirs.Write(dirs.UserConfig, "[server.bench]\nhost = 127.0.0.1\nport = 3240\n");

    // Replies and events change the view model on the UI thread: wait a few seconds at most.
    private static async Task Until(Func<bool> done, [CallerArgumentExpression(nameof(done))] string what = "")
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(5)) Assert.Fail("timed out waiting for " + what);
            await Task.Delay(20);
        }
    }

    [Fact]
    public async Task DaemonClient_connects_through_the_pipe_override_and_lists_servers()
    {
        // The ConfigManager is not loaded; the servers are added through DaemonApi instead.
        var client = NewClient(new ConfigManager());
        await client.StartAsync();

        Assert.True(client.IsConnected);
        Assert.Equal(_pipe, client.PipeName);
        var api = new DaemonApi(client);
        await api.AddServerAsync("bench", "127.0.0.1", 3240, "");
        await api.AddServerAsync("nowhere", "127.0.0.1", 9, "");
        var servers = await api.ListServersAsync();
        Assert.Equal(new[] { ("bench", "127.0.0.1", 3240, "connected", 1, "", 0), ("nowhere", "127.0.0.1", 9, "failed", 0, "connect_refused", 1) },
            servers.Select(s => (s.Name, s.Host, s.Port, s.State, s.Features, s.LastError, s.ReconnectAttempts)));
    }

    [AvaloniaFact]
    public async Task View_model_adds_a_server_lists_its_devices_attaches_and_detaches_one()
    {
        var vm = await ConnectedViewModel();
        // Answers in place of the server dialog, handing AddServerCommand the server to add.
        vm.AddServerRequested += (_, e) =>
            e.Completion.SetResult(new ServerModel { Name = "bench", Host = "127.0.0.1", Port = 3240 });
        await vm.AddServerCommand.ExecuteAsync(null);

        await Until(() => vm.Devices.Count == 2 && vm.Servers.Single().State == ServerConnectionState.Connected);
        Assert.Equal(("bench", "127.0.0.1:3240"), (vm.Servers[0].Name, vm.Servers[0].HostPort));
        var card = vm.Devices.Single(d => d.Busid == "1-1");
        // 0x0483 comes back as 0483, with the prefix dropped.
        Assert.Equal(("0483", "374b", "0668FF30", "STMicroelectronics", "ST-LINK/V2.1", "1-3", "client-reset", "Bench board A"),
            (card.Vid, card.Pid, card.Serial, card.Manufacturer, card.Product, card.Alias, card.Tags, card.Name));
        Assert.Equal(("bench", true, false, ""), (card.ServerName, card.HandoverSupported, card.InUseRemotely, card.HolderName));
        // 1027 is 0x403 and 24577 is 0x6001, so both decimal forms become four-digit hex.
        var uart = vm.Devices.Single(d => d.Busid == "1-2");
        Assert.Equal(("0403", "6001"), (uart.Vid, uart.Pid));  // sent as a JSON number and a decimal string

        await card.AttachCommand.ExecuteAsync(null);
        await Until(() => card.Attached && !card.IsBusy);

        // Zeroed for the detach that follows straight after the attach. The value is static, so
        // Dispose restores it.
        DeviceModel.MinAgeBeforeDetach = TimeSpan.Zero;
        await card.DetachCommand.ExecuteAsync(null);
        await Until(() => !card.Attached && !card.IsBusy);
    }

    [AvaloniaFact]
    public async Task Attach_of_a_device_another_client_holds_is_refused_with_the_mapped_error()
    {
        ConfigureBench(_dirs);
        // Both view models share one daemon. The first attaches 1-1, and the daemon then reports
        // it to the second as held by client-1.
        var (_, held) = await ConnectedWithBench();
        await held.AttachCommand.ExecuteAsync(null);
        await Until(() => held.Attached);

        var (other, card) = await ConnectedWithBench();
        Assert.Equal((true, "client-1"), (card.InUseRemotely, card.HolderName));
        // Such a card shows no Attach button; its attach callback is what the button runs.
        Assert.False(card.AttachCommand.CanExecute(null));
        // The daemon's refusal reaches the second view model's toast as the Err_Busy text, with no
        // context prefix.
        await card.AttachCallback!(card);

        await Until(() => other.Toast.IsError);
        Assert.Equal(L.T("Err_Busy"), other.Toast.Message);
        Assert.False(card.Attached);
        Assert.True(held.Attached);
    }

    [AvaloniaFact]
    public async Task Handover_request_reaches_the_holders_prompt_and_its_approval_grants_the_device()
    {
        ConfigureBench(_dirs);
        var (holder, held) = await ConnectedWithBench();
        await held.AttachCommand.ExecuteAsync(null);
        await Until(() => held.Attached);
        string? asked = null;
        // Returning true approves the handover. The handler also records the requester and device
        // name it is given.
        holder.HandoverPromptHandler = (requester, name, _) =>
        {
            asked = requester + " wants " + name;
            return Task.FromResult(true);
        };

        var (_, card) = await ConnectedWithBench();
        // Unlike Attach, a handover can be requested for a card that another client holds.
        Assert.True(card.HandoverRequestCommand.CanExecute(null));
        await card.HandoverRequestCommand.ExecuteAsync(null);

        // Approval moves the device, which ends attached on the requester and detached on the
        // holder. The requester is named client-2 because it connected second.
        await Until(() => card.Attached && !held.Attached);
        Assert.Equal("client-2 wants Bench board A", asked);
    }
}
