using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Webcam;
using log4net;

namespace Camera.GstLiveStreamerAndEncoder
{
    /// <summary>
    /// The capture sources this PC has: one screen source per monitor (named and numbered as the
    /// display settings number it when that map is available) and one webcam source per camera
    /// found through DirectShow, kernel streaming or Media Foundation, with its device path under
    /// each API and its modes.
    /// </summary>
    public class InternalMediaSourcesProvider : ILoadAwareMediaSourcesProvider, IInternalMediaSourcesProvider
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(InternalMediaSourcesProvider));

        /// <summary>
        /// Frame rate of a screen's single mode; the encoder takes the profile's rate from it.
        /// </summary>
        private const int ScreenFps = 15;

        /// <summary>
        /// Channels a microphone source is captured with.
        /// </summary>
        private const int MicChannels = 2;

        private readonly WindowsDisplaySlotProvider slotProvider = new WindowsDisplaySlotProvider();

        public VideoSource[] GetVideoSourcesForLoad(bool isRdpSession)
        {
            var sample = EnumDisplayDevicesWrapper.GetLiveScreenSample();
            var sources = GetScreens(sample.Screens, slotProvider.GetOrDiscover(isRdpSession, sample.Screens)).ToList();
            sources.AddRange(GetWebcams(sources.Count));
            return sources.ToArray();
        }

        /// <summary>
        /// One source per monitor, unless an available map gives it no slot. Its GDI name is the
        /// trimmed device name ("DISPLAY2" for \\.\DISPLAY2), the form the display-change and
        /// screen-area matchers compare; the device path keeps the raw name.
        /// </summary>
        internal static IEnumerable<VideoSource> GetScreens(IEnumerable<LiveScreenRow> screens, DisplaySlotMap map)
        {
            foreach (var screen in screens)
            {
                string name;
                int? slot;
                if (!WindowsDisplaySlotProvider.TryResolveConsoleIdentity(screen.DeviceName, map, out name, out slot))
                {
                    Log.Warn("Screen " + screen.DeviceName + " has no slot in the display map; left out");
                    continue;
                }

                var mode = MediaExtensions.CreateVideoMode(screen.W, screen.H, ScreenFps, null);
                yield return new ScreenVideoSource(name, screen.SourceNumber, screen.DeviceName, mode, new[] { mode }, screen.DeviceName.TrimExtraSymbols(), slot);
            }
        }

        /// <summary>
        /// One source per microphone found through DirectShow.
        /// </summary>
        public IList<AudioSource> AudioSources
        {
            get
            {
                return DirectShowHelper.GetMics()
                    .Select((mic, index) => (AudioSource)new MicAudioSource(mic.Name, mic.Name, mic.DevicePath, index, MicChannels))
                    .ToList();
            }
        }

        /// <summary>
        /// One sample of the display enumeration for the settle wait: the monitors, their
        /// monitor ids, the display slot map and the session kind.
        /// </summary>
        internal DisplayEnumerationSnapshot SampleDisplayEnumeration()
        {
            var isRdpSession = SystemInformation.TerminalServerSession;
            var sample = EnumDisplayDevicesWrapper.GetLiveScreenSample();
            var monitorIds = EnumDisplayDevicesWrapper.GetMonitorIds(sample.Screens.Select(screen => screen.DeviceName));
            return new DisplayEnumerationSnapshot(sample, monitorIds, slotProvider.GetOrDiscover(isRdpSession, sample.Screens), isRdpSession);
        }

        /// <summary>
        /// The desktop is captured through the Windows 10 graphics capture API (the capture of
        /// app windows), which does not depend on the monitor enumeration settling.
        /// </summary>
        internal bool UsesAppWindowCaptureForDesktop()
        {
            return GLiveStreamer.ServerInitializationResult.HasWin10CaptureApi;
        }

        private static IEnumerable<VideoSource> GetWebcams(int firstSourceNumber)
        {
            var sourceNumber = firstSourceNumber;
            var mfDevices = GLiveStreamer.ServerInitializationResult.Devices.ToList();
            foreach (var entry in DirectShowHelper.GetWebCams())
            {
                var paths = new Dictionary<string, string>();
                var modes = new List<VideoModeWebcam>();
                if (entry.DShowDevice != null)
                {
                    paths[WebcamStreamingControllerTypeBase.MediaFoundationSymbolicLink] = entry.DShowDevice.DevicePath;
                    paths[WebcamStreamingControllerTypeBase.DirectShowDevicePathCleaned] = entry.DShowDevice.DevicePath;
                    paths[Constants.GstWebcamSrcDirectshowDeviceVideoCapKey] = entry.DShowDevice.DevicePath;
                    modes.AddRange(ReadModes(entry.DShowDevice));
                }

                if (entry.KsDevice != null)
                {
                    paths[WebcamStreamingControllerTypeBase.KernelStreamingDevicePath] = entry.KsDevice.DevicePath;
                }

                if (entry.VideoCameraDevice != null)
                {
                    paths[WebcamStreamingControllerTypeBase.VendorSource] = entry.VideoCameraDevice.DevicePath;
                }

                var mfDevice = mfDevices.FirstOrDefault(device => device.DevicePath.IsDevicePathEquals(entry.DefaultDsDevice.DevicePath));
                if (mfDevice != null)
                {
                    mfDevices.Remove(mfDevice);
                    paths[WebcamStreamingControllerTypeBase.MediaFoundationOnlyDevicePath] = mfDevice.DevicePath;
                    modes.AddRange(ToModes(mfDevice));
                }

                var source = CreateWebcam(entry.Name, entry.DefaultDsDevice.DevicePath, paths, sourceNumber, modes);
                if (source != null)
                {
                    sourceNumber++;
                    yield return source;
                }
            }

            // Cameras only Media Foundation sees.
            foreach (var mfDevice in mfDevices)
            {
                var paths = new Dictionary<string, string> { { WebcamStreamingControllerTypeBase.MediaFoundationOnlyDevicePath, mfDevice.DevicePath } };
                var source = CreateWebcam(mfDevice.Name, mfDevice.DevicePath, paths, sourceNumber, ToModes(mfDevice).ToList());
                if (source != null)
                {
                    sourceNumber++;
                    yield return source;
                }
            }
        }

        private static WebcamVideoSource CreateWebcam(string name, string devicePath, IDictionary<string, string> paths, int sourceNumber, IList<VideoModeWebcam> modes)
        {
            if (modes.Count == 0)
            {
                Log.Warn("Webcam " + name + " offers no usable video mode; left out");
                return null;
            }

            var defaultMode = modes.FindBestVideoMode(ScreenFps * 2) ?? modes[0];
            return new WebcamVideoSource(name, name, devicePath, paths, sourceNumber, defaultMode, modes.ToArray());
        }

        private static IEnumerable<VideoModeWebcam> ReadModes(DirectShowLib.DsDevice device)
        {
            try
            {
                return DirectShowHelper.RetreiveWebcamModes(device).VideoModes;
            }
            catch (Exception exception)
            {
                Log.Warn("Reading the modes of " + device.Name + " failed", exception);
                return new VideoModeWebcam[0];
            }
        }

        private static IEnumerable<VideoModeWebcam> ToModes(MfCameraDeviceManaged device)
        {
            return (device.Modes ?? new MfVideoModeManaged[0]).Select(mode => new VideoModeWebcam(
                MediaExtensions.GetResolution(mode.Width, mode.Height), mode.FrameRate, mode.Pin, mode.Index, mode.MediaType,
                WebcamStreamingControllerTypeBase.MediaFoundationOnlyDevicePath));
        }
    }
}
