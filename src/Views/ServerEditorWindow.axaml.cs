using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Fennefen.Gui.Localization;
using Fennefen.Gui.Services;
using Fennefen.Gui.ViewModels;

namespace Fennefen.Gui.Views;

/// <summary>
/// Add / Edit server dialog. Closes with the saved ServerModel, or null when cancelled.
/// </summary>
public partial class ServerEditorWindow : Window
{
    /// <summary>The daemon's gen-key: writes a client key at the path, returns its public key.</summary>
    public Func<string, Task<string>>? GenerateKey { get; init; }

    public ServerEditorWindow()
    {
        InitializeComponent();
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ServerEditorViewModel vm && vm.TrySave())
            Close(vm.Result);
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close(null);

    private async void OnBrowseClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ServerEditorViewModel vm) return;
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L.T("Editor_PickKeyFile"),
            AllowMultiple = false,
        });
        if (files.Count == 0) return; // user cancelled
        vm.ClientKeyFile = files[0].TryGetLocalPath() ?? files[0].Path.LocalPath;
    }

    /// <summary>
    /// "Generate new key…": the operator picks where the new key goes, the daemon writes
    /// it there, and its public key is shown to pass on to the server's administrator.
    /// </summary>
    private async void OnGenerateClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ServerEditorViewModel vm || GenerateKey is null) return;
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = L.T("Editor_SaveKeyFile"),
            SuggestedFileName = string.IsNullOrWhiteSpace(vm.Name) ? "client.key" : vm.Name.Trim() + ".key",
        });
        if (file is null) return; // user cancelled
        var path = file.TryGetLocalPath() ?? file.Path.LocalPath;

        vm.IsWorking = true;
        try
        {
            vm.GeneratedPubkey = await GenerateKey(path);
            vm.ClientKeyFile = path;
        }
        catch (Exception ex)
        {
            Logger.LogException("GenerateKey", ex);
            vm.ErrorText = L.F("Editor_GenerateFailed", ex.Message);
        }
        finally
        {
            vm.IsWorking = false;
        }
    }
}
