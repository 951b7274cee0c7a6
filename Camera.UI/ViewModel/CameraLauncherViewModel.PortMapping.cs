using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Camera.Common;
using Camera.UI.PortForwarding;
using Camera.UI.View;
using FirstFloor.ModernUI.Windows.Controls;

namespace Camera.UI.ViewModel
{
    /// <summary>
    /// Port forwarding of the launched cameras: the configurator made for them, the screen it
    /// opens and the ONVIF and RTSP maps the launcher shows.
    /// </summary>
    internal partial class CameraLauncherViewModel
    {
        private DelegateCommand configurePortMappingCommand;

        /// <summary>
        /// Made for the started cameras by StartPortMappingAsync; null while stopped.
        /// </summary>
        public ConfigurePortMappingViewModel PortMappingConfigurator
        {
            get { return portMappingConfigurator; }
            private set
            {
                if (value == portMappingConfigurator) return;
                portMappingConfigurator = value;
                OnPropertyChanged(() => PortMappingConfigurator);
            }
        }

        /// <summary>
        /// Each launched camera's ONVIF port map; null while stopped or without external access.
        /// </summary>
        public IDictionary<ICamera, PortMap> CurrentPortMaps
        {
            get { return currentPortMaps; }
            private set
            {
                if (value == currentPortMaps) return;
                currentPortMaps = value;
                OnPropertyChanged(() => CurrentPortMaps);
            }
        }

        /// <summary>
        /// The map of the RTSP port the cameras share; null while stopped or without external access.
        /// </summary>
        public PortMap CurrentRtspPortMap
        {
            get { return currentRtspPortMap; }
            private set
            {
                if (value == currentRtspPortMap) return;
                currentRtspPortMap = value;
                OnPropertyChanged(() => CurrentRtspPortMap);
            }
        }

        /// <summary>
        /// Opens the port forwarding screen on the configurator of the launched cameras.
        /// </summary>
        public DelegateCommand ConfigurePortMappingCommand
        {
            get
            {
                return configurePortMappingCommand ?? (configurePortMappingCommand = new DelegateCommand(
                    _ => new ModernDialog
                    {
                        Title = Theme.PortForwarding.Name,
                        Content = new ConfigurePortMappingView { DataContext = PortMappingConfigurator }
                    }.ShowDialog(),
                    _ => PortMappingConfigurator != null && !PortMappingConfigurator.IsBusy));
            }
        }

        /// <summary>
        /// The launch's port forwarding step, before OnLaunchTaskCompleted applies it: makes the
        /// configurator for the started cameras, loads the saved choice and derives the maps.
        /// </summary>
        private async Task StartPortMappingAsync(IList<ICamera> launchedCameras)
        {
            var startedCamerasInfo = launchedCameras.Select(item => item.Info).ToList();
            var configurator = factory.Resolve<ConfigurePortMappingViewModel>(
                new KeyValuePair<int, object>(1, startedCamerasInfo));
            configurator.SettingsChanged += PortMappingConfiguratorSettingsChanged;
            PortMappingConfigurator = configurator;

            await configurator.InitializeAsync();
            RefreshCurrentPortMaps();
        }

        private void PortMappingConfiguratorSettingsChanged(object sender, EventArgs e)
        {
            RefreshCurrentPortMaps();
        }

        private void RefreshCurrentPortMaps()
        {
            var configurator = PortMappingConfigurator;
            var mappings = configurator != null && configurator.IsExternalAccessEnabled ? configurator.Mappings : null;
            var launchedCameras = Cameras;

            CurrentPortMaps = mappings != null && launchedCameras != null ? GetOnvifPortMaps(launchedCameras, mappings) : null;
            CurrentRtspPortMap = mappings != null && liveStreamer != null ? GetRtspPortMap(liveStreamer.RtspPort, mappings) : null;
        }

        /// <summary>
        /// The map of each camera's ONVIF port, found by local port as the ONVIF services find
        /// it; a camera whose port has no map is left out.
        /// </summary>
        internal static IDictionary<ICamera, PortMap> GetOnvifPortMaps(IEnumerable<ICamera> launchedCameras, IEnumerable<PortMap> mappings)
        {
            var portMaps = new Dictionary<ICamera, PortMap>();
            foreach (var camera in launchedCameras)
            {
                var portMap = mappings.FirstOrDefault(item => item.LocalPort == camera.Info.Port);
                if (portMap != null) portMaps[camera] = portMap;
            }

            return portMaps;
        }

        /// <summary>
        /// The map of the RTSP server's port, found by local port.
        /// </summary>
        internal static PortMap GetRtspPortMap(int rtspPort, IEnumerable<PortMap> mappings)
        {
            return mappings.FirstOrDefault(item => item.LocalPort == rtspPort);
        }
    }
}
