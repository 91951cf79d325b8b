using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Fennefen.Gui.Models;

/// <summary>
/// One USB device as reported by a server.
/// </summary>
public sealed partial class DeviceModel : ObservableObject
{
    [ObservableProperty]
    private string _busid = "";

    /// <summary>
    /// Name of the server this device was found on.
    /// </summary>
    public string ServerName { get; set; } = "";

    [ObservableProperty]
    private string _vid = "";

    [ObservableProperty]
    private string _pid = "";

    [ObservableProperty]
    private string _serial = "";

    [ObservableProperty]
    private string _manufacturer = "";

    [ObservableProperty]
    private string _product = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowHandoverRequest))]
    [NotifyPropertyChangedFor(nameof(ShowAttachButton))]
    [NotifyCanExecuteChangedFor(nameof(AttachCommand))]
    [NotifyCanExecuteChangedFor(nameof(DetachCommand))]
    [NotifyCanExecuteChangedFor(nameof(HandoverRequestCommand))]
    private bool _attached;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowHandoverRequest))]
    [NotifyPropertyChangedFor(nameof(ShowAttachButton))]
    [NotifyCanExecuteChangedFor(nameof(AttachCommand))]
    [NotifyCanExecuteChangedFor(nameof(HandoverRequestCommand))]
    private bool _inUseRemotely;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InUseStatusText))]
    private string _holderName = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowHandoverRequest))]
    [NotifyPropertyChangedFor(nameof(ShowAttachButton))]
    [NotifyCanExecuteChangedFor(nameof(HandoverRequestCommand))]
    private bool _handoverSupported;

    [ObservableProperty]
    private string _alias = "";

    [ObservableProperty]
    private string _tags = "";

    /// <summary>
    /// Who holds the device when that is known, otherwise a plain "in use elsewhere".
    /// </summary>
    public string InUseStatusText => !string.IsNullOrWhiteSpace(HolderName)
        ? Localization.L.F("Main_InUseBy", HolderName)
        : Localization.L.T("Main_InUseElsewhere");

    [ObservableProperty]
    private string _name = "";

    /// <summary>
    /// <see cref="Tags"/> as a list — the <c>client-reset</c> and
    /// <c>reset-on-detach</c> tokens are not shown as chips.
    /// </summary>
    public IReadOnlyList<string> TagList =>
        string.IsNullOrWhiteSpace(Tags)
            ? []
            : Tags.Split(',')
                  .Select(t => t.Trim())
                  .Where(t => t.Length > 0
                      && !string.Equals(t, "client-reset", System.StringComparison.OrdinalIgnoreCase)
                      && !string.Equals(t, "reset-on-detach", System.StringComparison.OrdinalIgnoreCase))
                  .ToList();

    /// <summary>Whether the device has visible tags.</summary>
    public bool HasTags => TagList.Count > 0;

    /// <summary>
    /// Power reset is allowed only when the server tagged the device
    /// <c>client-reset</c>.
    /// </summary>
    public bool PowerResetAllowed =>
        !string.IsNullOrWhiteSpace(Tags)
        && Tags.Split(',').Any(t => string.Equals(t.Trim(),
            "client-reset", System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// USB port number taken from an <see cref="Alias"/> of the form
    /// <c>hub-N</c> — just the number; empty when the alias has no such suffix.
    /// </summary>
    public string PortNumberDisplay
    {
        get
        {
            if (string.IsNullOrWhiteSpace(Alias))
            {
                return "";
            }

            var dashIdx = Alias.IndexOf('-');
            return dashIdx > 0 && dashIdx < Alias.Length - 1
                && int.TryParse(Alias.AsSpan(dashIdx + 1), out var port)
                ? port.ToString(CultureInfo.InvariantCulture)
                : "";
        }
    }

    /// <summary>
    /// Whether <see cref="PortNumberDisplay"/> is a number (drives a badge
    /// rendering without an awkward empty bubble).
    /// </summary>
    public bool HasPortNumber => PortNumberDisplay.Length > 0;

    /// <summary>
    /// Tooltip of the details hint — product, manufacturer, the identity line
    /// and the bus id, each on its own line, empty ones dropped.
    /// </summary>
    public string DetailsTooltip
    {
        get
        {
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(Product))
            {
                lines.Add(Product);
            }
            if (!string.IsNullOrWhiteSpace(Manufacturer))
            {
                lines.Add(Manufacturer);
            }
            if (!string.IsNullOrWhiteSpace(IdentityLine))
            {
                lines.Add(IdentityLine);
            }
            if (!string.IsNullOrWhiteSpace(Busid))
            {
                lines.Add(Busid);
            }
            return string.Join('\n', lines);
        }
    }

    /// <summary>Wired by the view-model: sends an attach request.</summary>
    public Func<DeviceModel, Task>? AttachCallback { get; set; }

    /// <summary>Wired by the view-model: releases this machine's hold.</summary>
    public Func<DeviceModel, Task>? DetachCallback { get; set; }

    /// <summary>
    /// Wired by the view-model: is this model still present in the currently
    /// shown list. Null allowed (treated as "yes").
    /// </summary>
    public Func<DeviceModel, bool>? IsShownCallback { get; set; }

    /// <summary>Wired by the view-model: called when the user toggles auto-attach.</summary>
    public Func<DeviceModel, bool, Task>? AutoAttachToggleCallback { get; set; }

    /// <summary>Wired by the view-model: requests a power reset on the server.</summary>
    public Func<DeviceModel, Task>? PowerResetCallback { get; set; }

    /// <summary>Wired by the view-model: ask the server to hand the device over (HandoverRequest).</summary>
    public Func<DeviceModel, Task>? HandoverRequestCallback { get; set; }

    /// <summary>Wired by the view-model: clears the per-host auto hold latch when the device is locally detached.</summary>
    public Action<DeviceModel>? HoldReleasedCallback { get; set; }

    /// <summary>
    /// Prefill applies only to Rutoken devices (0a89:0030).
    /// </summary>
    public bool CanPrefillCache => string.Equals(Vid, "0a89", System.StringComparison.OrdinalIgnoreCase)
        && string.Equals(Pid, "0030", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sets <see cref="AutoAttach"/> without invoking <see cref="AutoAttachToggleCallback"/>.
    /// </summary>
    public void SetAutoAttachSilent(bool value)
    {
        _suppressAutoAttachCallback = true;
        try
        {
            AutoAttach = value;
        }
        finally
        {
            _suppressAutoAttachCallback = false;
        }
    }

    private bool _suppressAutoAttachCallback;

    /// <summary>
    /// Which operation the card is currently busy with (drives the Attach/Detach
    /// buttons and the per-operation status strings).
    /// </summary>
    public enum BusyOp { None, Attaching, Detaching, Resetting, Requesting }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBusy))]
    [NotifyPropertyChangedFor(nameof(IsAttaching))]
    [NotifyPropertyChangedFor(nameof(IsDetaching))]
    [NotifyPropertyChangedFor(nameof(IsResetting))]
    [NotifyPropertyChangedFor(nameof(IsRequesting))]
    [NotifyCanExecuteChangedFor(nameof(AttachCommand))]
    [NotifyCanExecuteChangedFor(nameof(DetachCommand))]
    [NotifyCanExecuteChangedFor(nameof(PowerResetCommand))]
    [NotifyCanExecuteChangedFor(nameof(HandoverRequestCommand))]
    private BusyOp _busy = BusyOp.None;

    private System.Threading.CancellationTokenSource? _busyCts;

    public bool IsBusy => Busy != BusyOp.None;

    public bool IsAttaching => Busy == BusyOp.Attaching;

    public bool IsDetaching => Busy == BusyOp.Detaching;

    public bool IsResetting => Busy == BusyOp.Resetting;

    public bool IsRequesting => Busy == BusyOp.Requesting;

    /// <summary>
    /// Time after which a busy state clears itself: 15 s for a detach,
    /// 8 s for everything else.
    /// </summary>
    private static int BusyBudgetMs(BusyOp op) => op switch
    {
        BusyOp.Detaching => 15000,
        _ => 8000,
    };

    /// <summary>
    /// Clears the busy state and cancels its pending timeout.
    /// </summary>
    public void ClearBusy()
    {
        var c = _busyCts;
        _busyCts = null;
        if (c is not null)
        {
            try
            {
                c.Cancel();
                c.Dispose();
            }
            catch { /* already disposed */ }
        }

        Busy = BusyOp.None;
        BusyOpId = 0;
    }

    /// <summary>
    /// Id of the operation that currently holds <see cref="Busy"/>; 0 when
    /// idle or not yet bound (see <see cref="BindBusyOp"/>).
    /// </summary>
    public long BusyOpId { get; private set; }

    /// <summary>Bind the just-started op's id to the already-live busy state (no-op if nothing is busy).</summary>
    public void BindBusyOp(long id)
    {
        if (id != 0 && Busy != BusyOp.None)
        {
            BusyOpId = id;
        }
    }

    /// <summary>
    /// Clears the busy state unless both <paramref name="id"/> and
    /// <see cref="BusyOpId"/> are known and differ (a stale callback).
    /// </summary>
    public void ClearBusyForOp(long id)
    {
        if (id != 0 && BusyOpId != 0 && id != BusyOpId)
        {
            return;
        }

        ClearBusy();
    }

    /// <summary>
    /// Restarts the current busy state's timeout, keeping the op and its id.
    /// </summary>
    public void PokeBusy()
    {
        if (Busy == BusyOp.None)
        {
            return;
        }

        var carry = BusyOpId;
        StartBusy(Busy);
        BusyOpId = carry;
    }

    private void StartBusy(BusyOp op)
    {
        var prev = _busyCts;
        if (prev is not null)
        {
            try
            {
                prev.Cancel();
                prev.Dispose();
            }
            catch { /* already disposed */ }
        }

        var cts = new System.Threading.CancellationTokenSource();
        _busyCts = cts;
        Busy = op;
        BusyOpId = 0;
        _ = ArmTimeoutAsync(cts.Token, op);
    }

    private async Task ArmTimeoutAsync(System.Threading.CancellationToken ct, BusyOp op)
    {
        try
        {
            await Task.Delay(BusyBudgetMs(op), ct);
        }
        catch (TaskCanceledException)
        {
            return;
        }

        if (_busyCts is null)
        {
            return;
        }

        if (Busy == op)
        {
            if (op == BusyOp.Detaching)
            {
                // A detach that ran out of time leaves the device detached here:
                // clear Attached and InUseRemotely and release the auto-attach hold.
                Attached = false;
                InUseRemotely = false;
                HoldReleasedCallback?.Invoke(this);
            }

            Busy = BusyOp.None;
            _busyCts = null;
        }
    }

    /// <summary>
    /// Minimum time a device stays attached before a detach is sent.
    /// </summary>
    internal static TimeSpan MinAgeBeforeDetach = TimeSpan.FromSeconds(8);

    /// <summary>
    /// When the device last became attached on this client (null while detached).
    /// </summary>
    public DateTime? AttachedSinceUtc { get; private set; }

    /// <summary>
    /// Bumped each time <see cref="Attached"/> goes from false to true.
    /// </summary>
    public long AttachGeneration { get; private set; }

    [ObservableProperty]
    private bool _autoAttach;

    /// <summary>
    /// Restamps <see cref="AttachedSinceUtc"/> when the device is already attached.
    /// </summary>
    public void NoteReady()
    {
        if (Attached)
        {
            AttachedSinceUtc = DateTime.UtcNow;
        }
    }

    partial void OnBusidChanged(string value)
    {
        OnPropertyChanged(nameof(DetailsTooltip));
    }

    partial void OnVidChanged(string value)
    {
        OnPropertyChanged(nameof(IdentityLine));
        OnPropertyChanged(nameof(DetailsTooltip));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged("IconGlyph");
        OnPropertyChanged(nameof(IconPath));
        OnPropertyChanged("IconAccent");
        OnPropertyChanged(nameof(CanPrefillCache));
    }

    partial void OnPidChanged(string value)
    {
        OnPropertyChanged(nameof(IdentityLine));
        OnPropertyChanged(nameof(DetailsTooltip));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged("IconGlyph");
        OnPropertyChanged(nameof(IconPath));
        OnPropertyChanged("IconAccent");
        OnPropertyChanged(nameof(CanPrefillCache));
    }

    partial void OnSerialChanged(string value)
    {
        OnPropertyChanged(nameof(IdentityLine));
        OnPropertyChanged(nameof(DetailsTooltip));
    }

    partial void OnManufacturerChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(DetailsTooltip));
        OnPropertyChanged("IconGlyph");
        OnPropertyChanged(nameof(IconPath));
        OnPropertyChanged("IconAccent");
    }

    partial void OnProductChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(DetailsTooltip));
        OnPropertyChanged("IconGlyph");
        OnPropertyChanged(nameof(IconPath));
        OnPropertyChanged("IconAccent");
    }

    partial void OnAttachedChanged(bool oldValue, bool newValue)
    {
        if (newValue && !oldValue)
        {
            AttachedSinceUtc = DateTime.UtcNow;
            AttachGeneration++;
            return;
        }

        if (!newValue)
        {
            AttachedSinceUtc = null;
        }
    }

    partial void OnAliasChanged(string value)
    {
        OnPropertyChanged("HasAlias");
        OnPropertyChanged("AliasDisplay");
        OnPropertyChanged("PortDisplay");
        OnPropertyChanged(nameof(PortNumberDisplay));
        OnPropertyChanged(nameof(HasPortNumber));
    }

    partial void OnTagsChanged(string value)
    {
        OnPropertyChanged(nameof(TagList));
        OnPropertyChanged(nameof(HasTags));
        OnPropertyChanged(nameof(PowerResetAllowed));
        PowerResetCommand.NotifyCanExecuteChanged();
    }

    partial void OnNameChanged(string value)
    {
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(DetailsTooltip));
    }

    partial void OnAutoAttachChanged(bool value)
    {
        if (_suppressAutoAttachCallback)
        {
            return;
        }

        _ = AutoAttachToggleCallback?.Invoke(this, value);
    }

    private bool CanAttach() => !IsBusy && !Attached && !InUseRemotely;
    private bool CanDetach() => !IsBusy && Attached;
    private bool CanPowerReset() => !IsBusy && PowerResetAllowed;

    public bool CanHandoverRequest() => !IsBusy && !Attached && InUseRemotely && HandoverSupported;

    /// <summary>
    /// Compact «request the device from the host» button — shown only for a
    /// device that is not attached here, is in use on another host, and whose
    /// server supports handover.
    /// </summary>
    public bool ShowHandoverRequest => !Attached && InUseRemotely && HandoverSupported;

    /// <summary>
    /// The plain Attach button — shown for a device not attached here, unless
    /// <see cref="ShowHandoverRequest"/> takes its place.
    /// </summary>
    public bool ShowAttachButton => !Attached && !ShowHandoverRequest;

    /// <summary>
    /// Display name: Name > Product > Manufacturer > "USB Device vid:pid".
    /// </summary>
    public string DisplayName
    {
        get
        {
            if (!string.IsNullOrEmpty(Name))
            {
                return Name;
            }

            if (!string.IsNullOrEmpty(Product))
            {
                return Product;
            }

            if (!string.IsNullOrEmpty(Manufacturer))
            {
                return Manufacturer;
            }

            return "USB Device " + Vid + ":" + Pid;
        }
    }

    /// <summary>
    /// Identity second line: "vid:pid" and a shortened serial.
    /// </summary>
    public string IdentityLine
    {
        get
        {
            var ids = !string.IsNullOrEmpty(Vid) && !string.IsNullOrEmpty(Pid)
                ? Vid + ":" + Pid
                : (!string.IsNullOrEmpty(Vid) ? Vid : (!string.IsNullOrEmpty(Pid) ? Pid : ""));
            if (!string.IsNullOrEmpty(Serial))
            {
                var s = Serial.Length > 10
                    ? Serial[..4] + "…" + Serial[^4..]
                    : Serial;
                if (ids.Length > 0)
                {
                    ids += "  ·  ";
                }
                ids += s;
            }
            return ids;
        }
    }

    /// <summary>
    /// Category guessed from vid/product/manufacturer, keys: token, dongle,
    /// storage, printer, hid, camera, audio, phone, serial, generic.
    /// </summary>
    public string Category
    {
        get
        {
            var v = (Vid ?? string.Empty).ToLowerInvariant();
            var prod = (Product ?? string.Empty).ToLowerInvariant();
            var man = (Manufacturer ?? string.Empty).ToLowerInvariant();

            switch (v)
            {
                case "0a89": return "token";
                case "0529":
                case "0bda":
                case "1050": return "dongle";
                case "0403":
                case "067b":
                case "10c4": return "serial";
            }

            var text = prod + " " + man;
            if (text.Contains("token") || text.Contains("rutoken") || text.Contains("jacarta"))
            {
                return "token";
            }
            if (text.Contains("hasp") || text.Contains("sentinel") || text.Contains("dongle"))
            {
                return "dongle";
            }
            if (text.Contains("mass storage") || text.Contains("flash") || text.Contains("disk"))
            {
                return "storage";
            }
            if (text.Contains("printer") || text.Contains("laserjet") || text.Contains("ink"))
            {
                return "printer";
            }
            if (text.Contains("keyboard") || text.Contains("mouse") || text.Contains("gamepad"))
            {
                return "hid";
            }
            if (text.Contains("camera") || text.Contains("webcam"))
            {
                return "camera";
            }
            if (text.Contains("audio") || text.Contains("headset") || text.Contains("microphone"))
            {
                return "audio";
            }
            if (text.Contains("phone") || text.Contains("android") || text.Contains("iphone"))
            {
                return "phone";
            }
            if (text.Contains("serial") || text.Contains("uart") || text.Contains("com port"))
            {
                return "serial";
            }
            return "generic";
        }
    }

    /// <summary>
    /// 24x24 outline glyph path per device category.
    /// </summary>
    public string IconPath => Category switch
    {
        "token" => "M16.555 3.843l3.602 3.602a2.877 2.877 0 0 1 0 4.069l-2.643 2.643a2.877 2.877 0 0 1 -4.069 0l-.301 -.301l-6.558 6.558a2 2 0 0 1 -1.239 .578l-.175 .008h-1.172a1 1 0 0 1 -.993 -.883l-.007 -.117v-1.172a2 2 0 0 1 .467 -1.284l.119 -.13l.414 -.414h2v-2h2v-2l2.144 -2.144l-.301 -.301a2.877 2.877 0 0 1 0 -4.069l2.643 -2.643a2.877 2.877 0 0 1 4.069 0 M15 9h.01",
        "dongle" => "M12 3a12 12 0 0 0 8.5 3a12 12 0 0 1 -8.5 15a12 12 0 0 1 -8.5 -15a12 12 0 0 0 8.5 -3",
        "storage" => "M7 8h10v8a5 5 0 0 1 -10 0l0 -8 M9 8v-5h6v5",
        "printer" => "M17 17h2a2 2 0 0 0 2 -2v-4a2 2 0 0 0 -2 -2h-14a2 2 0 0 0 -2 2v4a2 2 0 0 0 2 2h2 M17 9v-4a2 2 0 0 0 -2 -2h-6a2 2 0 0 0 -2 2v4 M7 15a2 2 0 0 1 2 -2h6a2 2 0 0 1 2 2v4a2 2 0 0 1 -2 2h-6a2 2 0 0 1 -2 -2l0 -4",
        "hid" => "M2 8a2 2 0 0 1 2 -2h16a2 2 0 0 1 2 2v8a2 2 0 0 1 -2 2h-16a2 2 0 0 1 -2 -2l0 -8 M6 10l0 .01 M10 10l0 .01 M14 10l0 .01 M18 10l0 .01 M6 14l0 .01 M18 14l0 .01 M10 14l4 .01",
        "camera" => "M5 7h1a2 2 0 0 0 2 -2a1 1 0 0 1 1 -1h6a1 1 0 0 1 1 1a2 2 0 0 0 2 2h1a2 2 0 0 1 2 2v9a2 2 0 0 1 -2 2h-14a2 2 0 0 1 -2 -2v-9a2 2 0 0 1 2 -2 M9 13a3 3 0 1 0 6 0a3 3 0 0 0 -6 0",
        "audio" => "M4 15a2 2 0 0 1 2 -2h1a2 2 0 0 1 2 2v3a2 2 0 0 1 -2 2h-1a2 2 0 0 1 -2 -2l0 -3 M15 15a2 2 0 0 1 2 -2h1a2 2 0 0 1 2 2v3a2 2 0 0 1 -2 2h-1a2 2 0 0 1 -2 -2l0 -3 M4 15v-3a8 8 0 0 1 16 0v3",
        "phone" => "M6 5a2 2 0 0 1 2 -2h8a2 2 0 0 1 2 2v14a2 2 0 0 1 -2 2h-8a2 2 0 0 1 -2 -2v-14 M11 4h2 M12 17v.01",
        "serial" => "M9.785 6l8.215 8.215l-2.054 2.054a5.81 5.81 0 1 1 -8.215 -8.215l2.054 -2.054 M4 20l3.5 -3.5 M15 4l-3.5 3.5 M20 9l-3.5 3.5",
        _ => "M10 19a2 2 0 1 0 4 0a2 2 0 1 0 -4 0 M12 17v-11.5 M7 10v3l5 3 M12 14.5l5 -2v-2.5 M16 10h2v-2h-2l0 2 M6 9a1 1 0 1 0 2 0a1 1 0 1 0 -2 0 M10 5.5h4l-2 -2.5l-2 2.5",
    };

    [RelayCommand(CanExecute = nameof(CanAttach))]
    private async Task AttachAsync()
    {
        if (AttachCallback is not null)
        {
            StartBusy(BusyOp.Attaching);
            try
            {
                await AttachCallback(this);
            }
            catch
            {
                ClearBusy();
                throw;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanDetach))]
    private async Task DetachAsync()
    {
        if (DetachCallback is not null)
        {
            StartBusy(BusyOp.Detaching);
            var since = AttachedSinceUtc;
            var gen = AttachGeneration;
            if (since.HasValue && MinAgeBeforeDetach - (DateTime.UtcNow - since.Value) > TimeSpan.Zero)
            {
                Services.Logger.Log("Detach {0}: attached {1:F1} s ago — waiting until it is {2:F0} s old before unplugging (CCID host)",
                    Busid, (DateTime.UtcNow - since.Value).TotalSeconds, MinAgeBeforeDetach.TotalSeconds);

                // Wait until the attachment is MinAgeBeforeDetach old before
                // sending the detach; give up if the attachment ends meanwhile
                // or the device is no longer shown.
                while (true)
                {
                    if (!Attached || AttachGeneration != gen
                        || (IsShownCallback is not null && !IsShownCallback(this)))
                    {
                        Services.Logger.Log("Detach {0}: the attachment ended while waiting — nothing to send", Busid);
                        if (Busy == BusyOp.Detaching)
                        {
                            ClearBusy();
                        }
                        return;
                    }

                    // Recompute from the current stamp on every pass: a fresh
                    // attachment during the wait restarts the count.
                    var stampUtc = AttachedSinceUtc ?? since.Value;
                    var remaining = MinAgeBeforeDetach - (DateTime.UtcNow - stampUtc);
                    if (remaining <= TimeSpan.Zero)
                    {
                        break;
                    }

                    await Task.Delay(remaining < TimeSpan.FromMilliseconds(100)
                        ? remaining
                        : TimeSpan.FromMilliseconds(100));
                }

                if (Busy != BusyOp.Detaching)
                {
                    // The busy timeout may have run out during the wait —
                    // restart it for the actual request.
                    StartBusy(BusyOp.Detaching);
                }
            }

            try
            {
                await DetachCallback(this);
            }
            catch
            {
                ClearBusy();
                throw;
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanPowerReset))]
    private async Task PowerResetAsync()
    {
        if (PowerResetCallback is not null)
        {
            StartBusy(BusyOp.Resetting);
            try
            {
                await PowerResetCallback(this);
            }
            finally
            {
                ClearBusy();
            }
        }
    }

    [RelayCommand(CanExecute = nameof(CanHandoverRequest))]
    private async Task HandoverRequestAsync()
    {
        if (HandoverRequestCallback is not null)
        {
            StartBusy(BusyOp.Requesting);
            try
            {
                await HandoverRequestCallback(this);
            }
            finally
            {
                ClearBusy();
            }
        }
    }
}
