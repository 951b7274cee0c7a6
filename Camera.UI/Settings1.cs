/*
 * Holds four settings objects that Load reads together: the instance mode, the program settings,
 * the licence settings and the port forwarding. Getters read the in-memory objects. Most setters
 * change one field, write the whole owning object back through TrySave and raise PropertyChanged,
 * even when the write failed. File locations depend on the instance mode, which is read first, so
 * every path built by GetModeAwarePath follows the mode of the last load. The program settings
 * pass through LegacyPortSettingsMigrator, which also yields the legacy port seed that
 * EnsureLegacySeedDurable later hands to the port reservation service.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceProcess;
using Camera.Common;
using Camera.Common.PortForwarding;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.PortForwarding;
using log4net;
using Theming.Common;

namespace Camera.UI
{
    /// <summary>
    /// The program's settings (<see cref="ICameraSettings"/>), kept as DataContract files: the
    /// instance mode (CameraInstanceSettings.dat) in the working folder; the program settings
    /// (AppSettings.dat), the licence settings (AppSettings2.dat) and the port forwarding
    /// (PortForwardingSettings.xml) in the working folder when the instance mode routes them to
    /// ProgramData, else beside the program. A missing file gives the theme's defaults.
    /// </summary>
    internal class Settings1 : ICameraSettings, INotifyPropertyChanged
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Settings1));

        /// <summary>
        /// Dynamic RTSP ports are taken from FirstPort + 100 up to, not including, FirstPort + 200.
        /// </summary>
        private const int DynamicRtspPortOffset = 100;
        /// <summary>
        /// Example: with FirstPort 8000, DynamicRTSPPortStart is 8100 and DynamicRTSPPortFinish is
        /// 8200.
        /// </summary>
        private const int DynamicRtspPortCount = 100;
        private const int MaxMediaSourcesCount = 16;

        private readonly IConfigSettings configSettings;
        private readonly AppTheme theme;
        private readonly IPortReservationService portReservationService;

        private CameraInstanceSettings instanceSettings;
        private DynamicSettings dynamicSettings;
        private LicenseSecretSettings secretSettings;
        private PortForwardingSettings portForwardingSettings;
        /// <summary>
        /// Rebuilt by each Load from the migration result and read only by EnsureLegacySeedDurable.
        /// </summary>
        private LegacySeed legacySeed;

        public Settings1(IConfigSettings configSettings, AppTheme theme, Func<IInternalMediaSourcesProvider> mediaSourcesProviderFactory, IPortReservationService portReservationService)
        {
            this.configSettings = configSettings;
            this.theme = theme;
            this.portReservationService = portReservationService;
            // Loading at construction means the getters can read the settings objects at once;
            // instanceSettings, secretSettings and portForwardingSettings fall back to new objects
            // when their files are missing.
            Load();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Whether the last assignment of <see cref="CameraUsers"/> reached the settings file.
        /// </summary>
        public bool LastCameraUsersSavePersisted { get; private set; }

        /// <summary>
        /// The ONVIF users; assigning saves them, unless the instance mode forbids credential writes.
        /// </summary>
        public CameraUser[] CameraUsers
        {
            get { return dynamicSettings.CameraUsers; }
            set
            {
                // When vetoed, the in-memory users stay unchanged, no event is raised, and the
                // flag reports that nothing was saved.
                if (CameraInstanceMode.LogAndRejectIfVetoed(Log, "Saving the camera users"))
                {
                    LastCameraUsersSavePersisted = false;
                    return;
                }
                // Otherwise the new users are kept in memory even if the write fails;
                // LastCameraUsersSavePersisted tells whether the file holds them.
                dynamicSettings.CameraUsers = value;
                LastCameraUsersSavePersisted = TrySave(dynamicSettings, Constants.DynamicSettingsFileName, null);
                OnPropertyChanged(nameof(CameraUsers));
            }
        }

        public string CameraName
        {
            // The machine name, not a stored setting, so it cannot be changed here.
            get { return Environment.MachineName; }
        }

        public CameraInstanceMode CameraInstanceMode
        {
            get { return instanceSettings.Mode; }
        }

        public bool LimitOnvifTokenLength
        {
            get { return dynamicSettings.LimitOnvifTokenLength; }
            // Like the other SaveDynamic setters, this writes the whole program settings object,
            // so any other in-memory change to it is written too.
            set { dynamicSettings.LimitOnvifTokenLength = value; SaveDynamic(nameof(LimitOnvifTokenLength)); }
        }
        public bool AllowUsersChangeInOnvif { get { return dynamicSettings.AllowUsersChangeInOnvif; } }
        public bool IsCompatibilityMode
        {
            get { return dynamicSettings.IsCompatibilityMode; }
            set { dynamicSettings.IsCompatibilityMode = value; SaveDynamic(nameof(IsCompatibilityMode)); }
        }
        public bool IsBuggyVmsTricks
        {
            get { return dynamicSettings.IsBuggyVmsTricks; }
            set { dynamicSettings.IsBuggyVmsTricks = value; SaveDynamic(nameof(IsBuggyVmsTricks)); }
        }
        public bool AllowMfSoftwareEncoder
        {
            get { return dynamicSettings.AllowMfSoftwareEncoder; }
            set { dynamicSettings.AllowMfSoftwareEncoder = value; SaveDynamic(nameof(AllowMfSoftwareEncoder)); }
        }
        public bool DisableUwpCaptureBorders { get { return false; } }
        public bool UseOpenh264enc { get { return theme.AppDefaults.UseOpenh264; } }
        public RtpAggregationMode RtpAggregationMode { get { return dynamicSettings.RtpAggregationMode; } }
        public VideoTimestampStrategy VideoTimestampStrategy { get { return dynamicSettings.VideoTimestampStrategy; } }

        public CameraLaunchMode LaunchMode { get { return dynamicSettings.LaunchMode; } }
        public bool UseDynamicRtspPort
        {
            get { return dynamicSettings.UseDynamicRtspPort; }
            set { dynamicSettings.UseDynamicRtspPort = value; SaveDynamic(nameof(UseDynamicRtspPort)); }
        }
        public int StaticRtspPort
        {
            get { return dynamicSettings.StaticRtspPort; }
            set { dynamicSettings.StaticRtspPort = value; SaveDynamic(nameof(StaticRtspPort)); }
        }
        public bool UseDynamicOnvifPort { get { return dynamicSettings.UseDynamicOnvifPort; } }
        public int StaticOnvifPort { get { return dynamicSettings.StaticOnvifPort; } }

        public int DynamicRTSPPortStart { get { return configSettings.FirstPort + DynamicRtspPortOffset; } }
        public int DynamicRTSPPortFinish { get { return DynamicRTSPPortStart + DynamicRtspPortCount; } }
        public int FirstPort { get { return configSettings.FirstPort; } }
        public int MaxMediaSources { get { return MaxMediaSourcesCount; } }
        public string LaunchIpAddress { get { return dynamicSettings.IpAddress; } }
        public bool RequireMediaApproval
        {
            get { return dynamicSettings.RequireMediaApproval; }
            set { dynamicSettings.RequireMediaApproval = value; SaveDynamic(nameof(RequireMediaApproval)); }
        }
        public bool MediaSourcesReadOnly { get { return false; } }

        public bool IsBrowserApiEnabled
        {
            // A null stored value follows the theme default; after one assignment the stored value
            // wins, whatever the theme default.
            get { return dynamicSettings.IsBrowserApiEnabled ?? theme.AppDefaults.DefaultBrowserApiEnabled; }
            set { dynamicSettings.IsBrowserApiEnabled = value; SaveDynamic(nameof(IsBrowserApiEnabled)); }
        }

        /// <summary>
        /// Whether the Windows service named by the RemoteServiceName setting is installed on this PC.
        /// </summary>
        public bool IsRemoteServiceInstalled
        {
            // The installed services are listed again on each read, so installs made while the
            // program runs are seen; names compare ignoring case.
            get { return ServiceController.GetServices().Any(service => string.Equals(service.ServiceName, configSettings.RemoteServiceName, StringComparison.OrdinalIgnoreCase)); }
        }

        public bool IsCtrlAltDEnabled
        {
            get { return dynamicSettings.IsCtrlAltDEnabled; }
            set { dynamicSettings.IsCtrlAltDEnabled = value; SaveDynamic(nameof(IsCtrlAltDEnabled)); }
        }
        public bool DisableWatchdog { get { return dynamicSettings.DisableWatchdog; } }

        /// <summary>
        /// The main window stays hidden at start; Ctrl+H shows it.
        /// </summary>
        public bool IsHiddenMode { get { return dynamicSettings.IsHiddenMode; } }
        public bool PreventPcGoingIdle { get { return dynamicSettings.PreventWindowsIdle; } }
        public bool IsTestingMode { get { return false; } }

        public bool IsUserInManualControll()
        {
            return false;
        }

        public LicenseImportOption LicenseImportOption { get { return secretSettings.LicenseImportOption; } }
        public string LocalSubscriptionServerAddress { get { return secretSettings.LocalSubscriptionServerAddress; } }
        public bool IsLocalSubscriptionServer { get { return secretSettings.IsLocalSubscriptionServer; } }
        public string SubscriptionSerial { get { return secretSettings.SubscriptionSerial; } }
        public string SubscriptionSecretKeyHash { get { return secretSettings.SubscriptionSecretKeyHash; } }
        public string LicenseServerAddress { get { return secretSettings.LicenseServerAddress; } }

        /// <summary>
        /// Keeps the licence dialog's subscription in the licence settings (AppSettings2.dat), where
        /// the seat request and the periodic check read it.
        /// </summary>
        public void SaveSubscription(LicenseImportOption importOption, string subscriptionSerial, string secretKeyHash, bool isLocalServer, string localServerAddress)
        {
            // The in-memory licence settings change even when the write below fails; the save
            // result is not returned and no PropertyChanged is raised.
            secretSettings.LicenseImportOption = importOption;
            secretSettings.SubscriptionSerial = subscriptionSerial;
            secretSettings.SubscriptionSecretKeyHash = secretKeyHash;
            secretSettings.IsLocalSubscriptionServer = isLocalServer;
            secretSettings.LocalSubscriptionServerAddress = localServerAddress;
            TrySave(secretSettings, Constants.SecretSettingsFileName, null);
        }

        public bool IsExternalAccessEnabled
        {
            get { return portForwardingSettings.IsExternalAccessEnabled; }
            // The port forwarding setters write through SavePortForwarding, which declares PortMap
            // as a known type for the mappings.
            set { portForwardingSettings.IsExternalAccessEnabled = value; SavePortForwarding(nameof(IsExternalAccessEnabled)); }
        }

        public bool IsUpnpEnabled
        {
            get { return portForwardingSettings.IsUpnpEnabled; }
            set { portForwardingSettings.IsUpnpEnabled = value; SavePortForwarding(nameof(IsUpnpEnabled)); }
        }

        public string RouterIpAddress
        {
            get { return portForwardingSettings.RouterIpAddress; }
            set { portForwardingSettings.RouterIpAddress = value; SavePortForwarding(nameof(RouterIpAddress)); }
        }

        public bool IsAutoExternalIpAddress
        {
            get { return portForwardingSettings.IsAutoExternalIpAddress; }
            set { portForwardingSettings.IsAutoExternalIpAddress = value; SavePortForwarding(nameof(IsAutoExternalIpAddress)); }
        }

        public string ExternalIpAddress
        {
            get { return portForwardingSettings.ExternalIpAddress; }
            set { portForwardingSettings.ExternalIpAddress = value; SavePortForwarding(nameof(ExternalIpAddress)); }
        }

        public IList<IPortMap> Mappings
        {
            get { return portForwardingSettings.Mappings; }
            set { portForwardingSettings.Mappings = value; SavePortForwarding(nameof(Mappings)); }
        }

        /// <summary>
        /// Reads every settings file again and tells the listeners that all settings changed.
        /// </summary>
        public void ReloadSettings()
        {
            Load();
            // A null property name tells bindings that every property may have changed, so all
            // bound values are read again.
            OnPropertyChanged(null);
        }

        /// <summary>
        /// Deletes the program settings and the port forwarding of this instance mode (the licence
        /// settings stay) and reads the defaults.
        /// </summary>
        public void ResetToDefaults()
        {
            // Paths follow the current instance mode, so only the files in that mode's location
            // are removed.
            Camera.Common.Extensions.DeleteFile(GetModeAwarePath(Constants.DynamicSettingsFileName), true);
            Camera.Common.Extensions.DeleteFile(GetModeAwarePath(Constants.UpnpSettingsFileName), true);
            // Reloading finds neither file and so rebuilds both as defaults, while the licence
            // settings are read back from their file.
            ReloadSettings();
        }

        /// <summary>
        /// Writes the legacy port seed found in the settings file into the port reservations, so
        /// the ports of the former version are kept. False when the write failed.
        /// </summary>
        public bool EnsureLegacySeedDurable(int writeLockTimeoutMs, int maxAttempts)
        {
            // With no valid seed there is nothing to make durable, so this counts as success.
            if (!legacySeed.HasValidSeed)
                return true;
            try
            {
                // A missing legacy port is passed as 0, and the owner key comes from the instance
                // mode recorded at load.
                var request = new LegacySeedRequest
                {
                    Owner = PortReservationService.ResolveOwnerKey(legacySeed.Mode),
                    Mode = legacySeed.Mode,
                    LaunchMode = legacySeed.LaunchMode,
                    UseDynamicRtsp = legacySeed.UseDynamicRtsp,
                    LegacyRtspSeed = legacySeed.LegacyRtspSeed ?? 0,
                    UseDynamicOnvif = legacySeed.UseDynamicOnvif,
                    LegacyOnvifSeed = legacySeed.LegacyOnvifSeed ?? 0
                };
                portReservationService.SeedFromLegacy(request, writeLockTimeoutMs, maxAttempts);
                return true;
            }
            catch (Exception exception)
            {
                // Any exception from the service is logged and turned into false instead of being
                // thrown.
                Log.Error("The legacy port seed could not be written.", exception);
                return false;
            }
        }

        /// <summary>
        /// Keeps the name of the console's primary screen (LastConsolePrimary.xml); an existing name
        /// is replaced only with overwrite. False when nothing was written.
        /// </summary>
        public bool TryCaptureConsolePrimaryScreenName(string screenName, bool overwrite, int maxAttempts, int writeLockTimeoutMs)
        {
            if (string.IsNullOrEmpty(screenName))
                return false;
            var path = GetModeAwarePath(Constants.LastConsolePrimaryFileName);
            // Without overwrite, an existing non-empty name wins; a file that loads as null or
            // with an empty name is written over.
            if (!overwrite)
            {
                var existing = path.LoadFromFile<LastConsolePrimary>(safe: true);
                if (existing != null && !string.IsNullOrEmpty(existing.ScreenName))
                    return false;
            }
            try
            {
                // The retry count and lock timeout go straight to SaveToFile; any exception is
                // logged as a warning and reported as false.
                new LastConsolePrimary { ScreenName = screenName }.SaveToFile(path, maxAttempts: maxAttempts, writeLockTimeoutMs: writeLockTimeoutMs);
                return true;
            }
            catch (Exception exception)
            {
                Log.Warn("The console primary screen name could not be saved.", exception);
                return false;
            }
        }

        private void Load()
        {
            // The instance mode must be read first because GetModeAwarePath depends on it, and so
            // do every later load and the migration save.
            instanceSettings = Constants.CameraInstanceSettingsFileName.LoadFromFile<CameraInstanceSettings>(safe: true) ?? new CameraInstanceSettings();
            var routesToProgramData = instanceSettings.Mode.RoutesCredentialsToProgramData();

            LegacyPortSettingsMigrationResult migration;
            try
            {
                migration = new LegacyPortSettingsMigrator().LoadAndNormalize(routesToProgramData, Constants.DynamicSettingsFileName,
                    GetPerUserPath(Constants.DynamicSettingsFileName), null, theme, configSettings);
            }
            catch (Exception exception)
            {
                // An unreadable file gives the defaults (those of a per-user file that does not
                // exist) and is replaced on the next save.
                Log.Error("The settings could not be read, the defaults are used.", exception);
                migration = new LegacyPortSettingsMigrator().LoadAndNormalize(false, Constants.DynamicSettingsFileName,
                    GetPerUserPath(Guid.NewGuid().ToString("N")), null, theme, configSettings);
            }
            dynamicSettings = migration.Settings;
            // TrySave stamps Version on every write, so only settings without a saved Version take
            // the theme defaults; once a save stamps the version, the defaults no longer replace
            // stored choices on load.
            if (dynamicSettings.Version == null)
                ApplyThemeDefaults(dynamicSettings);

            // Records the mode and port choices as loaded, together with the legacy ports reported
            // by the migration.
            legacySeed = new LegacySeed
            {
                Mode = instanceSettings.Mode,
                LaunchMode = dynamicSettings.LaunchMode,
                UseDynamicRtsp = dynamicSettings.UseDynamicRtspPort,
                LegacyRtspSeed = migration.LegacyLastDynamicRtspPort,
                UseDynamicOnvif = dynamicSettings.UseDynamicOnvifPort,
                LegacyOnvifSeed = migration.LegacyLastDynamicOnvifPort
            };

            // A migrated result is written back at once, so the normalized settings replace the
            // file on disk.
            if (migration.Migrated)
                TrySave(dynamicSettings, Constants.DynamicSettingsFileName, null);

            // A missing licence file starts from the theme's two server addresses, and the other
            // licence fields are left unset.
            secretSettings = GetModeAwarePath(Constants.SecretSettingsFileName).LoadFromFile<LicenseSecretSettings>(safe: true)
                ?? new LicenseSecretSettings
                {
                    LicenseServerAddress = theme.AppDefaults.DefaultLicenseServerAddress,
                    LocalSubscriptionServerAddress = theme.AppDefaults.DefaultLocalSubscriptionServerAddress
                };

            // Mappings is typed IList<IPortMap>, so DataContractSerializer needs PortMap as a
            // known type to read the concrete items.
            portForwardingSettings = GetModeAwarePath(Constants.UpnpSettingsFileName).LoadFromFile<PortForwardingSettings>(safe: true, knownTypes: new[] { typeof(PortMap) })
                ?? new PortForwardingSettings();
            // A file without mappings is normalized to an empty list, so Mappings is not null
            // right after a load.
            if (portForwardingSettings.Mappings == null)
                portForwardingSettings.Mappings = new List<IPortMap>();
        }

        private void ApplyThemeDefaults(DynamicSettings settings)
        {
            var defaults = theme.AppDefaults;
            settings.AudioConnectByDevicePath = defaults.AudioConnectByDevicePath;
            settings.IsCompatibilityMode = defaults.UseCompatibilityMode;
            settings.IsBuggyVmsTricks = defaults.UseBuggyVmsTricks;
            settings.PreventWindowsIdle = defaults.UsePreventWindowsIdle;
            settings.AllowMfSoftwareEncoder = defaults.AllowMfSoftwareEncoder;
            settings.IsHiddenMode = defaults.UseHiddenMode;
            settings.IsCtrlAltDEnabled = defaults.UseCtrlAltD;
            settings.AllowUsersChangeInOnvif = defaults.AllowUsersChangeInOnvif;
            settings.AudioUseWasapi = defaults.AudioUseWasapi;
            // The theme supplies these values as numbers, which are cast straight to the enum
            // types.
            settings.RtspUrlNamingForScreens = (RtspUrlNamingStrategy)defaults.RtspUrlNamingForScreens;
            settings.RtspUrlNamingForWebcams = (RtspUrlNamingStrategy)defaults.RtspUrlNamingForWebcams;
            settings.AudioNoiseSuppression = defaults.AudioNoiseSuppression;
            settings.RtpAggregationMode = (RtpAggregationMode)defaults.RtpAggregationMode;
            settings.VideoTimestampStrategy = (VideoTimestampStrategy)defaults.VideoTimestampStrategy;
            settings.LimitOnvifTokenLength = defaults.LimitOnvifTokenLength;
            settings.RequireMediaApproval = defaults.DefaultRequireMediaApproval;
            settings.DisableWatchdog = defaults.DisableWatchdog;
        }

        private void SaveDynamic(string propertyName)
        {
            TrySave(dynamicSettings, Constants.DynamicSettingsFileName, null);
            // Raised after the save whatever its result, so the UI shows the new value even when
            // the file was not written.
            OnPropertyChanged(propertyName);
        }

        private void SavePortForwarding(string propertyName)
        {
            TrySave(portForwardingSettings, Constants.UpnpSettingsFileName, new DataContractSerializerSettings { KnownTypes = new[] { typeof(PortMap) } });
            OnPropertyChanged(propertyName);
        }

        private bool TrySave(object settings, string fileName, DataContractSerializerSettings serializerSettings)
        {
            // Only program settings carry a version; it is stamped just before each write, which
            // is how Load tells saved settings from fresh ones.
            var dynamic = settings as DynamicSettings;
            if (dynamic != null)
                dynamic.Version = Camera.Common.Extensions.GetVersion();
            try
            {
                settings.SaveToFile(GetModeAwarePath(fileName), serializerSettings);
                return true;
            }
            catch (Exception exception)
            {
                // Failures are logged and returned as false, and the in-memory object keeps the
                // change.
                Log.Error("The settings could not be saved to " + fileName + ".", exception);
                return false;
            }
        }

        private string GetModeAwarePath(string fileName)
        {
            // With ProgramData routing, GetFullPath resolves the bare file name; otherwise the
            // file sits in the application base folder.
            return CameraInstanceMode.RoutesCredentialsToProgramData() ? fileName.GetFullPath() : GetPerUserPath(fileName);
        }

        private static string GetPerUserPath(string fileName)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName);
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the handler first means a listener removed on another thread cannot leave a
            // null delegate between the check and the call.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
