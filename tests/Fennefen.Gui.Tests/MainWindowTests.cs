/*
 * Renders MainWindow and ServerEditorWindow headlessly and checks what a user would see.
 * NewViewModel builds a view model over a ConfigManager holding two in-memory servers and a
 * DaemonClient that is never started. Open shows the window and drains the dispatcher, so bindings
 * and templates are applied before the visual tree is searched. VisibleTexts and DeviceViews read
 * the shown text and device item views. Click raises a button's Click event and drains the
 * dispatcher the same way before the result is checked.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Fennefen.Gui.Models;
using Fennefen.Gui.Services;
using Fennefen.Gui.ViewModels;
using Fennefen.Gui.Views;
using Xunit;

namespace Fennefen.Gui.Tests;

public class MainWindowTests
{
    // As App.cs builds it: a ConfigManager (APPDATA in a temp folder), a DaemonClient
    // that is not started (UserExplicitStop keeps the reconnect tick off it), a ThemeManager.
    private static MainWindowViewModel NewViewModel()
    {
        var dir = Directory.CreateTempSubdirectory("fennefen-gui-tests-").FullName;
        // Both variables point at one new folder. Load is never called, so the two servers below
        // exist only in memory.
        Environment.SetEnvironmentVariable("APPDATA", dir);
        Environment.SetEnvironmentVariable("PROGRAMDATA", dir);
        var config = new ConfigManager();
        config.Model.Servers.Add(new ServerModel { Name = "alpha", Host = "10.0.0.1", Port = 7676 });
        config.Model.Servers.Add(new ServerModel { Name = "beta", Host = "10.0.0.2", Port = 7677 });
        var daemon = new DaemonClient(config) { UserExplicitStop = true };
        return new MainWindowViewModel(config, daemon, new ThemeManager(config));
    }

    private static MainWindow Open(MainWindowViewModel vm)
    {
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // Runs queued UI jobs so layout, bindings and data templates exist before any assertion.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static List<string?> VisibleTexts(Control root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();

    // The item views of the shown device list: a card (class "card") or a compact row.
    private static List<Control> DeviceViews(Control root) =>
        root.GetVisualDescendants().OfType<ContentPresenter>()
            .Where(p => p.Content is DeviceModel && p.IsEffectivelyVisible)
            .Select(p => p.Child!).ToList();

    [AvaloniaFact]
    public void Shows_both_servers_and_the_selected_server()
    {
        var window = Open(NewViewModel());
        var texts = VisibleTexts(window);

        Assert.Equal(2, window.FindControl<ListBox>("ServerList")!.ItemCount);
        Assert.Equal(2, texts.Count(t => t == "alpha"));           // its row and the header
        Assert.Equal(2, texts.Count(t => t == "10.0.0.1:7676"));
        Assert.Single(texts, t => t == "beta");
        Assert.Single(texts, t => t == "10.0.0.2:7677");
    }

    [AvaloniaFact]
    public void Device_groups_show_cards_and_switch_to_rows()
    {
        var vm = NewViewModel();
        vm.Devices.Add(new DeviceModel { Busid = "1-1", Alias = "1-1", Name = "Token" });
        vm.Devices.Add(new DeviceModel { Busid = "1-2", Alias = "1-2", Name = "Printer" });
        vm.Devices.Add(new DeviceModel { Busid = "2-1", Alias = "2-1", Name = "Dongle" });
        var window = Open(vm);

        // Three devices form two groups, and each item view starts out as a card.
        Assert.Equal(2, vm.GroupedDevices.Count);
        var cards = DeviceViews(window);
        Assert.Equal(3, cards.Count);
        Assert.All(cards, c => Assert.Contains("card", c.Classes));

        // Found by its bound command rather than by a name.
        var toggle = window.GetVisualDescendants().OfType<Button>().Single(b => b.Command == vm.ToggleCompactViewCommand);
        toggle.Command!.Execute(null);
        // The switch shows only after queued UI jobs run, so the views are collected again
        // afterwards.
        Dispatcher.UIThread.RunJobs();

        var rows = DeviceViews(window);
        Assert.Equal(3, rows.Count);
        Assert.All(rows, r => Assert.DoesNotContain("card", r.Classes));
    }

    private static void Click(Window window, string name)
    {
        // Raising ClickEvent runs the button's Click handlers. RunJobs then lets any UI work they
        // queue finish.
        window.FindControl<Button>(name)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void Server_dialog_refuses_an_empty_name()
    {
        var window = new ServerEditorWindow { DataContext = new ServerEditorViewModel() };
        window.Show();

        Click(window, "SaveButton");

        Assert.True(window.IsVisible);
        var error = window.FindControl<TextBlock>("ErrorBlock")!;
        Assert.True(error.IsVisible);
        Assert.Equal("Name is required.", error.Text);
    }

    [AvaloniaFact]
    public void Server_dialog_returns_the_server_on_save()
    {
        var owner = new Window();
        owner.Show();
        var window = new ServerEditorWindow { DataContext = new ServerEditorViewModel() };
        // ShowDialog needs a shown owner. It returns a task that completes only when the dialog
        // closes, carrying the value it closes with.
        var result = window.ShowDialog<object?>(owner);

        window.FindControl<TextBox>("NameBox")!.Text = "lab";
        window.FindControl<TextBox>("HostBox")!.Text = "10.0.0.9";
        // Forty-four characters ending in one '=', which is the Base64 length of a 32-byte value.
        window.FindControl<TextBox>("PubkeyBox")!.Text = new string('A', 43) + "=";
        // Index 1 is the key mode that uses KeyFileBox, as ClientKeyFile below shows.
        window.FindControl<ComboBox>("KeyModeCombo")!.SelectedIndex = 1;
        window.FindControl<TextBox>("KeyFileBox")!.Text = "/tmp/lab.key";
        Click(window, "SaveButton");

        // Saving closed the dialog. Port was never typed, so 7676 is the default.
        Assert.True(result.IsCompleted);
        var server = Assert.IsType<ServerModel>(result.Result);
        Assert.Equal("lab", server.Name);
        Assert.Equal("10.0.0.9", server.Host);
        Assert.Equal(7676, server.Port);
        Assert.Equal("/tmp/lab.key", server.ClientKeyFile);
    }
}
