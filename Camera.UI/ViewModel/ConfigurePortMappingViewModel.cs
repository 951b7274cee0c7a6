/*
 * Edits and applies port forwarding for the started cameras. It builds port mappings from the
 * stored settings plus each camera's HTTP and RTSP ports, can create matching UPnP rules on a
 * router found through UpnpManager, and checks whether each enabled remote port can be reached
 * from outside. InitializeAsync must run first: it rebuilds the stored mappings, copies settings
 * into the backing fields, and, when external access and UPnP are both on, scans for devices,
 * reads the external address and clears UPnP rules once per process. Property setters set
 * IsSettingsChanged, which resets each mapping's check results and decides which commands can run.
 * ApplySettingsAndValidatePortsAsync saves, creates rules, validates and raises SettingsChanged.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Camera.Common;
using Camera.Common.PortForwarding;
using Camera.UI.PortForwarding;
using Camera.UI.Properties;
using Open.Nat;
using Theming.Common;
using LicenseManager = Camera.Common.LicenseManager;

#endregion

namespace Camera.UI.ViewModel
{
    internal class ConfigurePortMappingViewModel : ViewModelBase
    {
        #region Static Fields

        /// <summary>
        /// Static, so it is shared by every instance. It is set after the cleanup call returns
        /// without throwing, so a failed cleanup is tried again by a later InitializeAsync.
        /// </summary>
        private static bool startupCleanupCompleted;

        #endregion

        #region Fields

        /// <summary>
        /// RefreshMappingSettings enables or adds one mapping for the Port and one for the RtspPort
        /// of each entry.
        /// </summary>
        private readonly IList<CameraInformation> startedCamerasInfo;

        private string externalIpAddress;
        private bool isAutoExternalIpAddress;
        private bool isExternalAccessEnabled;
        /// <summary>
        /// While true, ApplyValidateCommand can run and ValidateCommand cannot, so ports are
        /// validated only against settings that have been applied.
        /// </summary>
        private bool isSettingsChanged;
        private bool isUpnpEnabled;
        private IList<PortMap> mappings;
        private NatDevice selectedUpNpDevice;

        #endregion

        #region Constructors and Destructors

        public ConfigurePortMappingViewModel(IFactory factory, IList<CameraInformation> startedCamerasInfo)
            : base(factory)
        {
            this.startedCamerasInfo = startedCamerasInfo;

            // Each command blocks on its async method. Every CanExecute predicate requires
            // !IsBusy, so no command can start while an operation has IsBusy set.
            RescanUpnpCommand = new AsyncDelegateCommand(_ => ScanUpnpDevicesAsync(true).Wait(),
                _ => !IsBusy && IsUpnpEnabled && IsExternalAccessEnabled);

            ApplyValidateCommand = new AsyncDelegateCommand(_ => ApplySettingsAndValidatePortsAsync().Wait(),
                _ => !IsBusy && IsSettingsChanged);

            // Allowed when the address is automatic and either a UPnP device is selected or UPnP
            // is off. With UPnP off, RefreshExternalIpAsync asks LicenseManager for the address
            // instead.
            RefreshExternalIpCommand = new AsyncDelegateCommand(_ => RefreshExternalIpAsync(true).Wait(),
                _ => !IsBusy && IsAutoExternalIpAddress && (SelectedUpNpDevice != null || !IsUpnpEnabled));

            ValidateCommand = new AsyncDelegateCommand(
                _ => ValidatePortsAsync(true).Wait(),
                _ => !IsBusy && IsExternalAccessEnabled && !IsSettingsChanged);

            UpnpManager = new UpnpManager(Theme.AppName);
        }

        #endregion

        #region Public Events

        public event EventHandler SettingsChanged;

        #endregion

        #region Public Properties

        public bool IsSettingsChanged
        {
            get { return isSettingsChanged; }

            private set
            {
                if (value == isSettingsChanged) return;

                isSettingsChanged = value;
                OnPropertyChanged(() => IsSettingsChanged);

                // Any change of the flag, in either direction, sets IsUpnpOk and IsOpen back to
                // null (unknown) on every mapping. This stops results from earlier settings being
                // shown against edited ones.
                Mappings?.ToList()
                    .ForEach(item =>
                    {
                        item.IsUpnpOk = null;
                        item.IsOpen = null;
                    });
            }
        }

        #endregion

        #region Properties

        public UpnpManager UpnpManager { get; private set; }

        public IList<PortMap> Mappings 
        { 
            get { return mappings; }
            set
            {
                // For a List<T> this compares references, so assigning a new list counts as a
                // change even if its content is equal.
                if (Equals(value, mappings)) return;
                mappings = value;
                OnPropertyChanged(() => Mappings);
                IsSettingsChanged = true;
            }
        }

        public string ExternalIpAddress
        {
            get { return externalIpAddress; }

            set
            {
                // Assigning the current value still notifies the view but does not mark the
                // settings as changed.
                if (value == externalIpAddress)
                {
                    OnPropertyChanged(() => ExternalIpAddress);
                    return;
                }

                externalIpAddress = value;
                OnPropertyChanged(() => ExternalIpAddress);
                IsSettingsChanged = true;
            }
        }

        public bool IsExternalAccessEnabled
        {
            get { return isExternalAccessEnabled; }

            set
            {
                if (value == isExternalAccessEnabled) return;
                isExternalAccessEnabled = value;
                OnPropertyChanged(() => IsExternalAccessEnabled);
                // Turning external access on while UPnP is on and the manager has no current
                // device starts a device rescan.
                if (isExternalAccessEnabled && isUpnpEnabled && UpnpManager.CurrentUpNpDevice == null) RescanUpnpCommand.Execute(null);
                IsSettingsChanged = true;
            }
        }

        public bool IsUpnpEnabled
        {
            get { return isUpnpEnabled; }

            set
            {
                if (value == isUpnpEnabled) return;
                isUpnpEnabled = value;
                OnPropertyChanged(() => IsUpnpEnabled);
                // Turning UPnP on without a current device starts a rescan. Otherwise, with an
                // automatic address, the address is refreshed; after UPnP is turned off, this goes
                // through LicenseManager.
                if (isExternalAccessEnabled && isUpnpEnabled && UpnpManager.CurrentUpNpDevice == null) RescanUpnpCommand.Execute(null);
                else if (isExternalAccessEnabled && isAutoExternalIpAddress) RefreshExternalIpCommand.Execute(null);
                IsSettingsChanged = true;
            }
        }

        public bool IsAutoExternalIpAddress
        {
            get { return isAutoExternalIpAddress; }

            set
            {
                if (value == isAutoExternalIpAddress) return;
                isAutoExternalIpAddress = value;
                OnPropertyChanged(() => IsAutoExternalIpAddress);
                if (isExternalAccessEnabled && isAutoExternalIpAddress) RefreshExternalIpCommand.Execute(null);
                IsSettingsChanged = true;
            }
        }

        public NatDevice SelectedUpNpDevice
        {
            get { return selectedUpNpDevice; }

            set
            {
                int index = -1;
                NatDevice natDevice = value;

                if (Equals(natDevice, selectedUpNpDevice)) return;

                // The manager's current device is switched only for a device listed in
                // UpNpDevices. An error is logged if the switch does not finish within five
                // seconds. The selection is stored and announced either way, and a null or
                // unlisted value is stored without touching the manager.
                if (natDevice != null && UpnpManager.UpNpDevices.Contains(natDevice))
                {
                    // The position in UpNpDevices is the index that ChangeCurrentUpNpDeviceAsync
                    // expects.
                    index = UpnpManager.UpNpDevices.ToList().FindIndex((item) => item == natDevice);

                    if (index != -1 && !UpnpManager.ChangeCurrentUpNpDeviceAsync(index).Wait(TimeSpan.FromSeconds(5)))
                    {
                        Log.Error(string.Format("Can't switch the UPnP device from {0} to {1}.", selectedUpNpDevice?.DeviceAddress.Address, natDevice.DeviceAddress.Address));
                    }
                }

                selectedUpNpDevice = natDevice;
                OnPropertyChanged(() => SelectedUpNpDevice);
                IsSettingsChanged = true;
            }
        }

        #endregion

        #region Commands

        public AsyncDelegateCommand RescanUpnpCommand { get; }

        public AsyncDelegateCommand ApplyValidateCommand { get; }

        public AsyncDelegateCommand RefreshExternalIpCommand { get; }

        public AsyncDelegateCommand ValidateCommand { get; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Callers set IsBusy around the whole sequence, which is why the helpers are called here
        /// without their setBusy flag.
        /// </summary>
        public async Task InitializeAsync()
        {
            IsBusy = true;

            try
            {
                // A failure while rebuilding the mappings is only logged, so LoadSettings still
                // runs on whatever Settings.Mappings holds.
                RefreshMappingSettings();
            }
            catch (Exception ex)
            {
                Log.Error("RefreshMappingSettings()", ex);
            }

            // Assigns the backing fields directly, so setter side effects such as rescans do not
            // fire. The Mappings setter does run and sets IsSettingsChanged, which the branches
            // below clear in most paths.
            LoadSettings();

            if (IsExternalAccessEnabled && IsUpnpEnabled)
            {
                await ScanUpnpDevicesAsync();

                // The manager's current device is selected first. If any devices are listed, the
                // first one then replaces it, switching the manager to that device.
                SelectedUpNpDevice = UpnpManager.CurrentUpNpDevice;
                if (UpnpManager.UpNpDevices?.Any() == true) SelectedUpNpDevice = UpnpManager.UpNpDevices.First();
                if (IsAutoExternalIpAddress) await RefreshExternalIpAsync();
                // On the first successful initialization in the process, old UPnP rules are
                // removed and IsSettingsChanged is left true, so ApplyValidateCommand stays
                // enabled and rules can be created again.
                if (!startupCleanupCompleted)
                {
                    await StartupCleanupUpnpPortsAsync();
                }
                else
                {
                    IsSettingsChanged = false;
                }

                // Without a current device the selection is cleared. A manually entered address is
                // then cleared too, while an automatic one is kept.
                if (UpnpManager.CurrentUpNpDevice == null)
                {
                    SelectedUpNpDevice = null;
                }

                if (SelectedUpNpDevice == null)
                {
                    if (!IsAutoExternalIpAddress) ExternalIpAddress = null;
                }
            }
            else
            {
                // With external access or UPnP off, no scan runs and the form opens unchanged.
                IsSettingsChanged = false;
            }

            IsBusy = false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Disables every stored mapping and clears its results, then enables or adds mappings for
        /// the running cameras and stores the list sorted by name descending, enabled first, then
        /// local port ascending. For example, a camera with Port 8080 and RtspPort 554 and no
        /// stored mappings adds 8080→8080 named http and 554→554 named rtsp. Stored mappings that
        /// no camera matches stay in the settings but disabled. A Settings object that is not
        /// Settings1 makes the final cast throw, which InitializeAsync catches.
        /// </summary>
        private void RefreshMappingSettings()
        {
            List<PortMap> portMaps = Settings.Mappings.Cast<PortMap>().ToList();
            portMaps.ForEach((item) => { item.IsEnabled = false; item.IsUpnpOk = null; item.IsOpen = null; });

            foreach (CameraInformation cameraInformation in startedCamerasInfo)
            {
                // Matches on LocalPort only, so a stored mapping keeps its existing RemotePort,
                // name and type.
                PortMap settingsPortMap = portMaps.FirstOrDefault((item) => item.LocalPort == cameraInformation.Port);

                if (settingsPortMap != null)
                {
                    settingsPortMap.IsEnabled = true;
                }
                else
                {
                    settingsPortMap = new PortMap()
                    {
                        LocalPort = cameraInformation.Port,
                        RemotePort = cameraInformation.Port,
                        PortName = Resources.http,
                        MapType = PortMapType.Tcp,
                        IsEnabled = true
                    };

                    portMaps.Add(settingsPortMap);
                }

                // If two cameras share an RTSP port, the second finds the mapping added for the
                // first and only re-enables it, so no duplicate is added.
                PortMap rtspPortMap = portMaps.FirstOrDefault((item) => item.LocalPort == cameraInformation.RtspPort);

                if (rtspPortMap != null)
                {
                    rtspPortMap.IsEnabled = true;
                }
                else
                {
                    rtspPortMap = new PortMap()
                    {
                        LocalPort = cameraInformation.RtspPort,
                        RemotePort = cameraInformation.RtspPort,
                        PortName = Resources.rtsp,
                        MapType = PortMapType.Tcp,
                        IsEnabled = true
                    };

                    portMaps.Add(rtspPortMap);
                }
            }

            ((Settings1)Settings).Mappings = portMaps.OrderByDescending(item => item.PortName).ThenByDescending(item => item.IsEnabled)
                .ThenBy(item => item.LocalPort).Cast<IPortMap>().ToList();
        }

        private void LoadSettings()
        {
            IPAddress iPAddress;

            isExternalAccessEnabled = Settings.IsExternalAccessEnabled;
            isAutoExternalIpAddress = Settings.IsAutoExternalIpAddress;
            if (!isAutoExternalIpAddress)
            {
                // A manual address that does not parse becomes empty. In automatic mode the field
                // keeps its current value.
                externalIpAddress = IPAddress.TryParse(Settings.ExternalIpAddress, out iPAddress) ? Settings.ExternalIpAddress : String.Empty;
            }
            isUpnpEnabled = Settings.IsUpnpEnabled;
            // The view model edits the objects returned by Clone, and SaveSettings writes this
            // list back to the settings.
            Mappings = Settings.Mappings.Cast<PortMap>().Select(item => item.Clone()).ToList();
            // Only enabled mappings are subscribed, so editing a disabled mapping's RemotePort
            // does not mark a change. Dispose unsubscribes using the same IsEnabled filter.
            Mappings.Where((item) => item.IsEnabled).ToList().ForEach((map) =>
            {
                map.PropertyChanged += MapPropertyChanged;
            });
        }

        private void MapPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only RemotePort counts. The IsUpnpOk and IsOpen updates made during validation also
            // raise PropertyChanged, and counting them would reset the results being written.
            if (e.PropertyName == nameof(IPortMap.RemotePort)) IsSettingsChanged = true;
        }

        private void SaveSettings()
        {
            // Does nothing unless Settings is a Settings1.
            if (!(Settings is Settings1 settings)) return;

            settings.IsExternalAccessEnabled = IsExternalAccessEnabled;
            settings.IsAutoExternalIpAddress = IsAutoExternalIpAddress;

            // A blank address is stored as null. A parsable one is stored and shown in
            // IPAddress.ToString form, for example "::0001" becomes "::1". Text that does not
            // parse leaves the stored address as it was.
            if (string.IsNullOrWhiteSpace(ExternalIpAddress))
            {
                settings.ExternalIpAddress = null;
            }
            else if (IPAddress.TryParse(ExternalIpAddress, out IPAddress ipAddress))
            {
                settings.ExternalIpAddress = ipAddress.ToString();
                externalIpAddress = ipAddress.ToString();
                OnPropertyChanged(() => ExternalIpAddress);
            }

            settings.IsUpnpEnabled = IsUpnpEnabled;
            // Null when no device is current.
            settings.RouterIpAddress = UpnpManager?.CurrentUpNpDevice?.DeviceAddress?.Address?.ToString();

            settings.Mappings = Mappings?.Cast<IPortMap>().ToArray();

            if (UpnpManager?.CurrentUpNpDevice != null)
            {
                // The bare address of the device, as RefreshUpNpDevicesAsync compares it.
                settings.RouterIpAddress = UpnpManager?.CurrentUpNpDevice?.DeviceAddress?.Address?.ToString();
            }
        }

        /// <summary>
        /// Saves first, so the UPnP rules and the external check below use the saved address and
        /// mappings.
        /// </summary>
        public async Task ApplySettingsAndValidatePortsAsync()
        {
            IsBusy = true;

            try
            {
                SaveSettings();
                Mappings?.Where((item) => item != null)
                    .ForEach((item) => { item.IsUpnpOk = null; item.IsOpen = null; });
                if (IsUpnpEnabled)
                {
                    try
                    {
                        // With no current device, a scan is tried first. If it still finds none,
                        // an information message is shown and no rules are created.
                        if (UpnpManager.CurrentUpNpDevice == null)
                        {
                            await ScanUpnpDevicesAsync();

                            if (UpnpManager.CurrentUpNpDevice == null)
                            {
                                ShowAndLogInfo(Theme.Messages.UpnpDiscoveryError);
                            }
                            else
                            {
                                await ApplyUpnpSettings();
                                await ValidateUpnpSettingsAsync();
                            }
                        }
                        else
                        {
                            await ApplyUpnpSettings();
                            await ValidateUpnpSettingsAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        // On any UPnP failure, every enabled mapping is marked as failed, and the
                        // external check below still runs.
                        Mappings?.Where((item) => item.IsEnabled)
                            .ForEach((item) => { item.IsUpnpOk = false; });
                        ShowAndLogError(Theme.Messages.UpnpCantCreateOrValidateError, ex);
                    }
                }

                try
                {
                    // Runs whether UPnP is off, succeeded or failed, since a port can also be
                    // forwarded by hand.
                    await ValidateExternalPortOpenedAsync();
                }
                catch (Exception ex)
                {
                    Mappings?.ForEach((item) => { item.IsOpen = false; });
                    ShowAndLogError(Theme.Messages.CantValidateOpenPortError, ex);
                }
            }
            catch (Exception ex)
            {
                ShowAndLogError(Theme.Messages.CantApplyPortForwardingError, ex);
            }
            finally
            {
                IsBusy = false;
                // Raised in finally, so listeners are told even when applying failed.
                OnSettingsChanged();
            }
        }

        /// <summary>
        /// If UpnpManager is null, the cleanup counts as done.
        /// </summary>
        private async Task StartupCleanupUpnpPortsAsync()
        {
            try
            {
                if (UpnpManager != null)
                {
                    await UpnpManager.RemoveUpnpRulesAsync(true);
                }
                startupCleanupCompleted = true;
            }
            catch (Exception ex)
            {
                // The failure is only a warning, and the static flag stays false.
                Log.Warn(Resources.UpnpCantClearPortMappingError, ex);
            }
        }

        /// <summary>
        /// setBusy is true only from RefreshExternalIpCommand; InitializeAsync already manages
        /// IsBusy itself.
        /// </summary>
        private async Task RefreshExternalIpAsync(bool setBusy = false)
        {
            if (setBusy) IsBusy = true;

            if (IsUpnpEnabled)
            {
                try
                {
                    ExternalIpAddress = await UpnpManager.GetExternalIpAsync();
                }
                catch (Exception ex)
                {
                    ShowAndLogError(Theme.Messages.UpnpGetExternalIpError, ex);
                }
            }
            else
            {
                try
                {
                    string myIpAddress = LicenseManager.Instance.GetMyIpAddress();

                    if (!IPAddress.TryParse(myIpAddress, out IPAddress iPAddress))
                    {
                        ShowAndLogError("Can't getting your external ip address. License server incorrect response.", null);
                    }

                    ExternalIpAddress = myIpAddress;
                }
                catch (Exception ex)
                {
                    // A timeout is reported without exception details.
                    ShowAndLogError(Theme.Messages.GetExternalIpError, ex is TimeoutException ? null : ex);
                }
            }

            if (setBusy) IsBusy = false;
        }

        private async Task ScanUpnpDevicesAsync(bool setBusy = false)
        {
            if (setBusy) IsBusy = true;

            try
            {
                // Passes the router address that SaveSettings stored.
                await UpnpManager.RefreshUpNpDevicesAsync(Settings.RouterIpAddress);
                // In automatic mode the selection is cleared, which keeps RefreshExternalIpCommand
                // disabled while UPnP is on until a device is selected. InitializeAsync selects
                // one afterwards.
                if (!IsAutoExternalIpAddress)  SelectedUpNpDevice = UpnpManager.CurrentUpNpDevice;
                else SelectedUpNpDevice = null;
            }
            catch (Exception ex)
            {
                ShowAndLogError(Theme.Messages.UpnpDiscoveryError, ex);
            }
            finally
            {
                if (setBusy) IsBusy = false;
                // Runs even after a failed scan: with nothing selected, a manual address is
                // cleared.
                if (SelectedUpNpDevice == null)
                {
                    if (!IsAutoExternalIpAddress) ExternalIpAddress = null;
                }
            }
        }

        private async Task ApplyUpnpSettings()
        {
            // Only enabled mappings are sent to the router.
            await UpnpManager.CreateUpnpRulesAsync(Mappings.Where((item) => item.IsEnabled).ToArray());
        }

        private async Task ValidatePortsAsync(bool setBusy = false)
        {
            if (setBusy) IsBusy = true;

            try
            {
                if (IsUpnpEnabled)
                {
                    await ValidateUpnpSettingsAsync();
                }

                await ValidateExternalPortOpenedAsync();
            }
            catch (Exception ex)
            {
                // Errors are only logged, so mappings keep whatever results were written before
                // the failure.
                Log.Error(@"[Settings::ValidatePorts] Can't validate ports", ex);
            }

            if (setBusy) IsBusy = false;
        }

        private async Task ValidateUpnpSettingsAsync()
        {
            // Needs a current device; callers check for one before calling.
            IEnumerable<Mapping> routerMappings = await UpnpManager.CurrentUpNpDevice.GetAllMappingsAsync();
            Mappings.ToList().ForEach(item => item.IsUpnpOk = null);

            IList<PortMap> validMappings = Mappings.Where((item) => item.IsEnabled).ToList();
            foreach (var routerMapping in routerMappings)
            {
                PortMap settingsPortMap = validMappings.FirstOrDefault((item) => item.LocalPort == routerMapping.PrivatePort);

                if (settingsPortMap != null)
                {
                    // A mapping is confirmed when a router entry has the same private port, public
                    // port and protocol. The Open.Nat Protocol value is cast to PortMapType, so
                    // the two enums' numeric values must line up.
                    if ((settingsPortMap.RemotePort == routerMapping.PublicPort) &&
                        (settingsPortMap.MapType == (PortMapType)routerMapping.Protocol))
                    {
                        settingsPortMap.IsUpnpOk = true;
                    }
                }
            }

            // Enabled mappings left unconfirmed become false, while disabled ones stay null. For
            // example, a mapping 8080→18080 whose router entry has public port 8080 ends as false.
            validMappings.Where((item) => item.IsUpnpOk == null).ToList().ForEach((item) => { item.IsUpnpOk = false; });
        }

        private async Task ValidateExternalPortOpenedAsync()
        {
            // Runs on the thread pool because each port check is a blocking network call.
            await Task.Run(() =>
            {
                Mappings.ToList().ForEach((item) => { item.IsOpen = null; });
                Mappings.Where((item) => item.IsEnabled).ToList().ForEach((item) =>
                {
                    try
                    {
                        // Uses the saved Settings.ExternalIpAddress, not the edited property, so
                        // it checks what SaveSettings stored.
                        item.IsOpen = LicenseManager.Instance.CheckTcpPortOpen(Settings.ExternalIpAddress, item.RemotePort);
                    }
                    catch (Exception ex)
                    {
                        // A failed check sets that mapping to unknown and the loop goes on with
                        // the other mappings. Timeouts are logged without details.
                        item.IsOpen = null;
                        Log.Error(string.Format(Resources.CheckExternalPortError, item.RemotePort, Settings.ExternalIpAddress), ex is TimeoutException ? null : ex);
                    }
                });
            });
        }

        #endregion

        #region Methods

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                UpnpManager?.Dispose();
                // SaveSettings reads UpnpManager with ?., so it still works after this is set to
                // null.
                UpnpManager = null;
                Mappings?.Where((item) => item.IsEnabled)
                    .ToList()
                    .ForEach((map) =>
                {
                    map.PropertyChanged -= MapPropertyChanged;
                });
            }
        }

        /// <summary>
        /// Raises the <see cref="SettingsChanged"/> event.
        /// </summary>
        protected virtual void OnSettingsChanged()
        {
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
