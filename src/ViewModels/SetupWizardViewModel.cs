/*
 * Drives a first-run setup wizard that checks three prerequisites (a kernel driver service, a VHCI
 * interface and a daemon run mode) and shows a status text and a done flag for each.
 * RefreshAllAsync queries the system and rewrites every status. The install and apply commands
 * call it after their elevated step rather than relying on return codes alone. All commands share
 * the IsWorking flag, so only one operation runs at a time, while the per-step Working flags drive
 * progress indicators. Derived properties such as CanContinue and ContinueHint are re-announced by
 * the partial change hooks at the end whenever one of their input flags changes.
 */
using System;
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fennefen.Gui.Localization;
using Microsoft.Win32;
using Fennefen.Gui.Services;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Fennefen.Gui.ViewModels
{
    /// <summary>First-run setup wizard: driver + mode, each step checked off as it completes.</summary>
    public sealed partial class SetupWizardViewModel : ObservableObject
    {
        /// <summary>
        /// Used for the VHCI check, the mode query and every elevated install. The driver and
        /// daemon service states are read through the static ServiceController.QueryStatus instead,
        /// so passing a different instance does not affect those two checks.
        /// </summary>
        private readonly IServiceController _svc;

        /// <summary>Set by the window code-behind; invoked by the Finish button.</summary>
        public System.Action? OnFinished { get; set; }

        /// <summary>
        /// Each status string starts at a checking text and keeps it until the first refresh,
        /// started from the constructor, completes.
        /// </summary>
        [ObservableProperty] private string _driverStatus = L.T("Wiz_Checking");
        [ObservableProperty] private bool _driverDone;
        [ObservableProperty] private bool _driverWorking;

        [ObservableProperty] private string _vhciStatus = L.T("Wiz_Checking");
        [ObservableProperty] private bool _vhciDone;
        [ObservableProperty] private bool _vhciWorking;

        /// <summary>
        /// Holds "user" or "service". The first refresh that gets a non-empty mode from the daemon
        /// overwrites it with that mode, and after that only the select commands change it.
        /// </summary>
        [ObservableProperty] private string _selectedMode = "user";
        public bool IsUserModeSelected => SelectedMode == "user";
        public bool IsServiceModeSelected => SelectedMode == "service";
        public string ModeChoiceDescription => IsServiceModeSelected
            ? L.T("Wiz_ModeServiceDesc")
            : L.T("Wiz_ModeUserDesc");
        [ObservableProperty] private string _modeStatus = L.T("Wiz_ModeStatusDefault");
        [ObservableProperty] private bool _modeDone;
        [ObservableProperty] private bool _modeWorking;

        [ObservableProperty] private bool _isWorking;
        [ObservableProperty] private bool _rebootRequired;

        /// <summary>True when an update is needed (new payload version).</summary>
        [ObservableProperty] private bool _updateAvailable;

        /// <summary>Continue is enabled once driver + VHCI are ready and nothing is in progress.</summary>
        public bool CanContinue => DriverDone && VhciDone && !IsWorking;

        /// <summary>True when at least one step needs installation or update.</summary>
        public bool NeedsInstall => !DriverDone || !VhciDone || UpdateAvailable;

        /// <summary>Caption for the "Install Everything" button — changes to "Update Everything" when updates are available.</summary>
        public string InstallAllButtonText => (DriverDone && VhciDone && UpdateAvailable)
            ? L.T("Wizard_UpdateAll")
            : L.T("Wizard_InstallAll");

        /// <summary>Whether the mode was already applied.</summary>
        public bool ModeAlreadyApplied => ModeDone;

        /// <summary>Caption for the Continue button — "Apply & Continue" before Apply,
        /// "Continue" once the mode is saved.</summary>
        public string ContinueButtonText => ModeAlreadyApplied
            ? L.T("Wiz_Continue")
            : L.T("Wiz_ApplyContinue");

        /// <summary>
        /// Missing driver or VHCI takes priority, then whether the mode is applied. For example,
        /// DriverDone and VhciDone both true with ModeDone false yields the apply hint.
        /// </summary>
        public string ContinueHint =>
            !DriverDone || !VhciDone ? L.T("Wiz_HintComplete") :
            ModeAlreadyApplied ? L.T("Wiz_HintDone") :
            L.T("Wiz_HintApply");


        /// <summary>
        /// Defaults to the concrete service controller.
        /// </summary>
        public SetupWizardViewModel() : this(new ServiceController()) { }
        public SetupWizardViewModel(IServiceController svc)
        {
            _svc = svc;
            // The constructor cannot await, so the view shows the initial texts first and updates
            // as property changes arrive.
            _ = RefreshAllAsync();
        }

        /// <summary>Re-query real filter/driver state and reflect it in the checkmarks.</summary>
        public async Task RefreshAllAsync()
        {
            // driver: presence only (nothing to switch). Running vs stopped is cosmetic
            // info, not a failure — the kernel demand-starts it on attach.
            var ds = ServiceController.QueryStatus("usbip2_ude");
            // Any status other than NotInstalled, including stopped, counts as done; Running only
            // changes the wording.
            if (ds == ServiceController.Status.NotInstalled)
            {
                DriverStatus = L.T("Wiz_NotInstalled");
                DriverDone = false;
            }
            else
            {
                DriverStatus = ds == ServiceController.Status.Running
                    ? L.T("Wiz_InstalledActive")
                    : L.T("Wiz_InstalledShort");
                DriverDone = true;
            }

            var vhci = _svc.VhciInterfacePresent();
            VhciStatus = vhci ? L.T("Wiz_InstalledActive") : L.T("Wiz_NotInstalled");
            VhciDone = vhci;

            // Check if a newer app payload (e.g. from an MSI update) is available
            bool needsUpdate = false;
            try
            {
                // Only checked when the app carries an embedded payload. An update is flagged if
                // the machine-wide or portable install exists but is outdated; an install that is
                // absent does not count. Any exception is logged and leaves needsUpdate false.
                if (AppInstaller.HasEmbeddedPayload())
                {
                    bool sysNeeds = AppInstaller.PayloadInstalled() && !AppInstaller.PayloadUpToDate();
                    bool usrNeeds = AppInstaller.PayloadInstalledPortable() && !AppInstaller.PayloadUpToDatePortable();
                    needsUpdate = sysNeeds || usrNeeds;
                }
            }
            catch (Exception ex) { Logger.LogException("Wizard payload update check", ex); }
            UpdateAvailable = needsUpdate;

            try
            {
                // Query the daemon's current mode
                var cur = await _svc.GetModeAsync();

                // Set SelectedMode from current daemon mode on first refresh
                if (!_selectedModeInitialized && !string.IsNullOrEmpty(cur))
                {
                    // Writes the backing field rather than the SelectedMode property, so
                    // OnSelectedModeChanged does not fire and start a nested refresh. The
                    // dependent notifications are raised by hand instead.
                    _selectedMode = cur;
                    _selectedModeInitialized = true;
                    OnPropertyChanged(nameof(SelectedMode));
                    OnPropertyChanged(nameof(IsUserModeSelected));
                    OnPropertyChanged(nameof(IsServiceModeSelected));
                    OnPropertyChanged(nameof(ModeChoiceDescription));
                }

                // Determine mode readiness
                bool modeReady = false;
                string readout;
                // A mode is ready only when the daemon reports it, it is actually active, and it
                // matches the wizard's selection.
                if (cur == "service")
                {
                    var s = ServiceController.QueryStatus("fennefen-daemon");
                    // Starting is treated like Running, so a service that is mid-startup is not
                    // shown as stopped.
                    var running = s == ServiceController.Status.Running
                               || s == ServiceController.Status.Starting;
                    readout = running ? L.T("Wiz_CfgServiceRunning") : L.T("Wiz_CfgServiceStopped");
                    modeReady = running && SelectedMode == "service";
                }
                else if (cur == "user")
                {
                    bool pipeUp = false;
                    try
                    {
                        // The per-user pipe name includes the current user's SID. It is found by
                        // listing the pipe namespace and matching the name as a case-insensitive
                        // suffix. Failures here, like in the registry read below, just leave the
                        // flag false.
                        var sid = WindowsIdentity.GetCurrent().User?.Value ?? "";
                        var pipeName = $"fennefen-{sid}";
                        pipeUp = Directory.GetFiles(@"\\.\pipe\").Any(p =>
                            p.EndsWith(pipeName, StringComparison.OrdinalIgnoreCase));
                    }
                    catch { }
                    bool autostart = false;
                    try
                    {
                        using var runKey = Registry.CurrentUser.OpenSubKey(
                            @"Software\Microsoft\Windows\CurrentVersion\Run");
                        autostart = runKey?.GetValue("fennefen") != null;
                    }
                    catch { }
                    // User mode counts as active if the pipe exists or a Run entry named fennefen
                    // is present. The readout prefers the running text when the pipe is up.
                    var userActive = pipeUp || autostart;
                    readout = userActive
                        ? (pipeUp ? L.T("Wiz_CfgUserRunning")
                                  : L.T("Wiz_CfgUserAutostart"))
                        : L.T("Wiz_CfgUserInactive");
                    modeReady = userActive && SelectedMode == "user";
                }
                else
                {
                    readout = L.T("Wiz_NotConfigured");
                    modeReady = false;
                }

                // Warn if current daemon mode differs from wizard's selection
                if (!modeReady && !string.IsNullOrEmpty(cur) && cur != SelectedMode)
                {
                    readout = L.F("Wiz_CurrentlySwitch", cur, SelectedMode);
                }

                ModeStatus = readout;
                ModeDone = modeReady;
            }
            catch
            {
                // Reached when GetModeAsync or a later step throws. Only the mode step is cleared;
                // the driver and VHCI results set above stay.
                ModeStatus = L.T("Wiz_CantReadMode");
                ModeDone = false;
            }

            await Task.CompletedTask;
        }

        [RelayCommand]
        private async Task InstallDriverAsync()
        {
            // Shared guard across all commands: a click while any operation runs is ignored, and
            // the finally block clears the flags on every path.
            if (IsWorking) return;
            IsWorking = true; DriverWorking = true;
            try
            {
                var rc = await _svc.InstallDriverAsync();
                // 3010 is the Windows success-but-reboot-required code. It is not treated as a
                // failure; the following refresh decides whether the step is done.
                if (rc == 3010) RebootRequired = true;
                await RefreshAllAsync();
                // The refresh has just rewritten DriverStatus. If the driver is still absent, the
                // text is replaced to say whether the installer reported success (0) or returned
                // an error code.
                if (!DriverDone)
                    DriverStatus = rc == 0 ? L.T("Wiz_DriverStillMissing") : L.F("Wiz_InstallFailedCode", rc);
            }
            catch (FileNotFoundException fnf)
            {
                DriverStatus = L.F("Wiz_DriverFilesMissing", fnf.Message);
                Logger.LogException("Wizard.InstallDriver", fnf);
            }
            catch (ElevationDeclinedException)
            {
                DriverStatus = L.T("Wiz_ElevationDeclined");
                Logger.Log("Wizard.InstallDriver: UAC declined by user");
            }
            catch (Exception ex)
            {
                // Elevated step failed — stay pending.
                DriverStatus = L.T("Wiz_InstallCancelled");
                Logger.LogException("Wizard.InstallDriver", ex);
            }
            finally { DriverWorking = false; IsWorking = false; }
        }

        [RelayCommand]
        private async Task InstallVhciAsync()
        {
            if (IsWorking) return;
            IsWorking = true; VhciWorking = true;
            try
            {
                // Follows the same pattern as the driver install, but any not-ready result gets
                // one generic message regardless of the return code.
                var rc = await _svc.EnsureVhciNodeAsync();
                if (rc == 3010) RebootRequired = true;
                await RefreshAllAsync();
                if (!VhciDone)
                    VhciStatus = L.T("Wiz_VhciNotReady");
            }
            catch (ElevationDeclinedException)
            {
                VhciStatus = L.T("Wiz_ElevationDeclined");
                Logger.Log("Wizard.InstallVhci: UAC declined by user");
            }
            catch (Exception ex)
            {
                VhciStatus = L.T("Wiz_InstallCancelled");
                Logger.LogException("Wizard.InstallVhci", ex);
            }
            finally { VhciWorking = false; IsWorking = false; }
        }

        [RelayCommand]
        private void SelectUserMode() => SelectedMode = "user";

        [RelayCommand]
        private void SelectServiceMode() => SelectedMode = "service";

        /// <summary>
        /// Set once the daemon's mode has been copied into the selection, so later refreshes keep
        /// the user's own choice.
        /// </summary>
        private bool _selectedModeInitialized = false;

        /// <summary>
        /// Every selection change re-runs the refresh, so the readout and ModeDone follow the
        /// choice. For example, it shows the switch message when the new choice differs from the
        /// daemon's mode.
        /// </summary>
        partial void OnSelectedModeChanged(string value)
        {
            OnPropertyChanged(nameof(IsUserModeSelected));
            OnPropertyChanged(nameof(IsServiceModeSelected));
            OnPropertyChanged(nameof(ModeChoiceDescription));
            // Refresh readout to reflect the newly selected mode (e.g. show "switch after Continue").
            _ = RefreshAllAsync();
        }


        [RelayCommand]
        private async Task ApplyModeAsync()
        {
            if (IsWorking) return;
            IsWorking = true; ModeWorking = true;
            // The outer finally refreshes after every outcome, so ModeDone and ModeStatus end up
            // recomputed from the queried state rather than kept at the values set below.
            try
            {
                try
                {
                    // Any nonzero return code counts as failure; the early return still passes
                    // through the outer finally.
                    var rc = await _svc.SetModeAsync(SelectedMode);
                    if (rc != 0)
                    {
                        ModeStatus = $"Apply failed (code {rc}). Did you accept the elevation prompt?";
                        ModeDone = false;
                        return;
                    }
                    ModeDone = true;
                }
                catch (ElevationDeclinedException)
                {
                    ModeStatus = "Elevation was declined — click again and accept the UAC prompt.";
                    ModeDone = false;
                    Logger.Log("Wizard.ApplyMode: UAC declined by user");
                }
                catch (Exception ex)
                {
                    ModeStatus = "Apply cancelled or failed.";
                    ModeDone = false;
                    Logger.LogException("Wizard.ApplyMode", ex);
                }
            }
            finally { ModeWorking = false; IsWorking = false; await RefreshAllAsync(); }
        }

        [RelayCommand]
        private async Task InstallAllAsync()
        {
            if (IsWorking) return;
            IsWorking = true; DriverWorking = true; VhciWorking = true;
            try
            {
                // One elevated call covers both driver and VHCI. Errors are reported on the VHCI
                // status line only, and DriverStatus keeps whatever the refresh wrote.
                var rc = await _svc.InstallAllAsync();
                if (rc == 3010) RebootRequired = true;
                await RefreshAllAsync();
                if (!VhciDone) VhciStatus = L.T("Wiz_VhciNotReady");
            }
            catch (ElevationDeclinedException)
            {
                VhciStatus = L.T("Wiz_ElevationDeclined");
                Logger.Log("Wizard.InstallAll: UAC declined by user");
            }
            catch (Exception ex)
            {
                VhciStatus = L.T("Wiz_InstallCancelled");
                Logger.LogException("Wizard.InstallAll", ex);
            }
            finally { DriverWorking = false; VhciWorking = false; IsWorking = false; }
        }

        /// <summary>
        /// Does nothing if the code-behind never set OnFinished.
        /// </summary>
        [RelayCommand]
        private void Finish() => OnFinished?.Invoke();

        /// <summary>
        /// The driver and VHCI flags feed CanContinue, NeedsInstall, ContinueHint and
        /// InstallAllButtonText, so each change re-announces all of them; AllDone is raised by name
        /// for bindings.
        /// </summary>
        partial void OnDriverDoneChanged(bool value) { OnPropertyChanged("AllDone"); OnPropertyChanged(nameof(CanContinue)); OnPropertyChanged(nameof(NeedsInstall)); OnPropertyChanged(nameof(ContinueHint)); OnPropertyChanged(nameof(InstallAllButtonText)); }
        partial void OnVhciDoneChanged(bool value) { OnPropertyChanged("AllDone"); OnPropertyChanged(nameof(CanContinue)); OnPropertyChanged(nameof(NeedsInstall)); OnPropertyChanged(nameof(ContinueHint)); OnPropertyChanged(nameof(InstallAllButtonText)); }
        /// <summary>
        /// ModeDone drives the Continue caption and hint, so those are re-announced together with
        /// ModeAlreadyApplied.
        /// </summary>
        partial void OnModeDoneChanged(bool value) { OnPropertyChanged("AllDone"); OnPropertyChanged(nameof(ModeAlreadyApplied)); OnPropertyChanged(nameof(ContinueButtonText)); OnPropertyChanged(nameof(ContinueHint)); }
        /// <summary>
        /// IsWorking only affects CanContinue, which keeps Continue disabled while any command
        /// runs.
        /// </summary>
        partial void OnIsWorkingChanged(bool value) => OnPropertyChanged(nameof(CanContinue));
        /// <summary>
        /// Example: with driver and VHCI done, UpdateAvailable turning true switches the button to
        /// the update caption and makes NeedsInstall true. With the driver missing, the caption
        /// stays on install.
        /// </summary>
        partial void OnUpdateAvailableChanged(bool value) { OnPropertyChanged(nameof(NeedsInstall)); OnPropertyChanged(nameof(InstallAllButtonText)); }
    }
}
