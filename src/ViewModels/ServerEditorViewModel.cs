/*
 * Backs an add-or-edit server form. The constructor copies an existing ServerModel into observable
 * fields. Each change to name, host, port, server key, key mode or key file re-runs Validate,
 * which fills ErrorText with the first failing rule or clears it. Setting the client key file also
 * reads an adjacent ".pub" file, whose key is shown unless a generated one is present. TrySave
 * validates once more and only then builds Result from trimmed values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Fennefen.Gui.Models;
using System;
using System.IO;

namespace Fennefen.Gui.ViewModels;

public sealed partial class ServerEditorViewModel : ObservableObject
{
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _host = "";
    [ObservableProperty] private int _port = 7676;
    [ObservableProperty] private string _pubkey = "";     // base64 server public
    [ObservableProperty] private string _clientKeyFile = "";
    [ObservableProperty] private int _clientKeyMode;       // index for ComboBox binding (0=generate, 1=file)
    [ObservableProperty] private bool _autoReconnect = true;
    [ObservableProperty] private string _errorText = "";
    [ObservableProperty] private bool _isWorking;
    [ObservableProperty] private string _generatedPubkey = "";
    [ObservableProperty] private string _loadedPubkey = "";

    public string OriginalName { get; private set; } = "";

    /// <summary>
    /// The computed properties below have no backing field, so the change hooks further down raise
    /// their notifications by hand.
    /// </summary>
    public bool HasErrorText => !String.IsNullOrEmpty(ErrorText);
    public bool HasClientKeyFile => !String.IsNullOrEmpty(ClientKeyFile);
    /// <summary>Pubkey to show in results box: generated from Generate, or loaded from sidecar.</summary>
    public string DisplayedPubkey => !String.IsNullOrEmpty(GeneratedPubkey) ? GeneratedPubkey : LoadedPubkey;
    public bool HasDisplayedPubkey => !String.IsNullOrEmpty(DisplayedPubkey);
    public string DisplayedPubkeyLabel =>
        String.IsNullOrEmpty(GeneratedPubkey)
            ? "Public key (from .pub sidecar) — forward to server admin if needed:"
            : "Generated public key — send to server admin:";

    public bool IsEditMode { get; private set; }
    public string Title => IsEditMode ? $"Edit {OriginalName}" : "Add server";

    public ServerEditorViewModel(ServerModel? existing = null)
    {
        if (existing is not null)
        {
            IsEditMode = true;
            OriginalName = existing.Name;
            Name = existing.Name;
            Host = existing.Host;
            // A stored port of 0 is treated as unset and replaced by the same default a new entry
            // starts with.
            Port = existing.Port == 0 ? 7676 : existing.Port;
            Pubkey = existing.Pubkey;
            ClientKeyFile = existing.ClientKeyFile;
            // Mode 1 selects the key-file path, because an existing entry already carries a key
            // file rather than needing one generated.
            ClientKeyMode = 1;
            // Re-reads the sidecar even when the ClientKeyFile assignment raised no change, for
            // example when the stored path is empty.
            TryLoadPubkeySidecar();
            AutoReconnect = existing.AutoReconnect;
        }
    }

    public bool Validate()
    {
        // Checks run in order and stop at the first failure, so ErrorText always shows a single
        // message.
        if (String.IsNullOrWhiteSpace(Name)) { ErrorText = "Name is required."; return false; }
        if (!IsValidName(Name)) { ErrorText = "Name may only contain letters, digits, dash and underscore."; return false; }
        if (String.IsNullOrWhiteSpace(Host)) { ErrorText = "Host is required."; return false; }
        if (Port is <= 0 or > 65535) { ErrorText = "Port must be 1-65535."; return false; }
        if (String.IsNullOrWhiteSpace(Pubkey)) { ErrorText = "Server public key is required."; return false; }
        // Base64 of 32 bytes is 44 characters, so the 40–50 range accepts that length with some
        // slack. The check measures the untrimmed text.
        if (Pubkey.Length < 40 || Pubkey.Length > 50) { ErrorText = "Server public key should be a base64-encoded 32-byte key."; return false; }
        if (String.IsNullOrWhiteSpace(ClientKeyFile))
        {
            // The message matches the selected mode, pointing either to the Generate action or to
            // picking a file.
            ErrorText = ClientKeyMode == 0
                ? "Click Generate new key… to create one."
                : "Select a client key file or switch to Generate.";
            return false;
        }
        ErrorText = "";
        return true;
    }

    private static bool IsValidName(string s)
    {
        foreach (char c in s)
            if (!Char.IsLetterOrDigit(c) && c != '-' && c != '_') return false;
        // Whitespace and punctuation fail in the loop, so a name that passes needs no trimming. It
        // must also be 1 to 32 characters long.
        return s.Length is >= 1 and <= 32;
    }

    partial void OnNameChanged(string value) => Validate();
    partial void OnHostChanged(string value) => Validate();
    partial void OnPortChanged(int value) => Validate();
    partial void OnPubkeyChanged(string value) => Validate();
    partial void OnClientKeyModeChanged(int value) => Validate();
    /// <summary>
    /// The sidecar is loaded before Validate runs, so the displayed key follows the new path even
    /// when validation then fails.
    /// </summary>
    partial void OnClientKeyFileChanged(string value)
    {
        OnPropertyChanged(nameof(HasClientKeyFile));
        TryLoadPubkeySidecar();
        Validate();
    }
    partial void OnErrorTextChanged(string value) => OnPropertyChanged(nameof(HasErrorText));
    /// <summary>
    /// DisplayedPubkey and its label depend on GeneratedPubkey, so every property derived from it
    /// is re-announced.
    /// </summary>
    partial void OnGeneratedPubkeyChanged(string value)
    {
        OnPropertyChanged("HasGeneratedPubkey");
        OnPropertyChanged(nameof(DisplayedPubkey));
        OnPropertyChanged(nameof(HasDisplayedPubkey));
        OnPropertyChanged(nameof(DisplayedPubkeyLabel));
    }
    partial void OnLoadedPubkeyChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayedPubkey));
        OnPropertyChanged(nameof(HasDisplayedPubkey));
        OnPropertyChanged(nameof(DisplayedPubkeyLabel));
    }

    /// <summary>Best-effort: if a sidecar &lt;key&gt;.pub exists, extract base64 from it (OpenSSH-style or raw base64).</summary>
    private void TryLoadPubkeySidecar()
    {
        try
        {
            string? path = ClientKeyFile?.Trim();
            if (String.IsNullOrEmpty(path))
            {
                LoadedPubkey = "";
                return;
            }

            string pubPath = path + ".pub";
            if (!File.Exists(pubPath))
            {
                LoadedPubkey = "";
                return;
            }

            string content = File.ReadAllText(pubPath).Trim();
            // Text after the first colon is kept, so "public: KEY" yields "KEY".
            int colon = content.IndexOf(':');
            if (colon >= 0)
                content = content[(colon + 1)..].TrimStart();
            // OpenSSH form: key type, then base64, then comment.
            if (content.StartsWith("ssh-") && content.Contains(' '))
                content = content[content.IndexOf(' ')..].TrimStart();
            // Only the first whitespace-delimited token is taken. For example, "ssh-ed25519 KEY
            // comment" becomes "KEY comment" above and then "KEY" here.
            int end = 0;
            while (end < content.Length && !Char.IsWhiteSpace(content[end])) end++;
            LoadedPubkey = content[..end];
        }
        catch
        {
            // Any read or parse exception leaves no key displayed instead of reaching the caller.
            LoadedPubkey = "";
        }
    }

    /// <summary>Returns true if validation passes; fills Result.</summary>
    public bool TrySave()
    {
        if (!Validate()) return false;

        // The reconnect interval is fixed at 1000 ms because this form has no field for it.
        Result = new ServerModel
        {
            Name = Name.Trim(),
            Host = Host.Trim(),
            Port = Port,
            Pubkey = Pubkey.Trim(),
            ClientKeyFile = ClientKeyFile.Trim(),
            AutoReconnect = AutoReconnect,
            ReconnectIntervalMs = 1000
        };
        return true;
    }

    /// <summary>
    /// Stays null until a TrySave call passes validation.
    /// </summary>
    public ServerModel? Result { get; private set; }
}
