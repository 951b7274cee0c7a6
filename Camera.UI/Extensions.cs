/*
 * Finds streaming controllers on started cameras whose video source matches a webcam device path,
 * a screen name or an application window, including sources grouped inside a combined video
 * source. Each matching method first calls GetControllersWithVideoSourceOfType to narrow by source
 * type, then applies its own test. For mixer sources, the webcam and screen tests recurse through
 * the grouped sources. Filter splits controllers by profile state, and Translate falls back to the
 * key when the resource text is blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using FirstFloor.ModernUI.Presentation;
using FirstFloor.ModernUI.Windows;
using System.Windows;
using Camera.Common;

namespace Camera.UI
{
    internal static class Extensions
    {
        /// <summary>
        /// Only cameras with IsStarted set, and only controllers with a non-null media source, are
        /// considered, so the later casts and dereferences cannot hit a null source.
        /// </summary>
        public static IStreamingController[] GetControllersWithVideoSourceOfType<T>(this IList<ICamera> cameras)
        {
            var controllers =
                    cameras.Where(item => item.IsStarted).SelectMany(item => item.MediaControllers.Where(
                        controller => controller.StreamingConfiguration?.MediaSource != null)).ToArray();

            var ofType = controllers.Where(controller => controller.StreamingConfiguration.MediaSource.VideoSource is T);

            // This finds T inside a combined source's direct GroupedVideoSources only; deeper
            // nesting is not searched here.
            var throughCombined = controllers.Where(controller =>
                controller.StreamingConfiguration.MediaSource.VideoSource is CombinedVideoSource &&
                ((CombinedVideoSource)controller.StreamingConfiguration.MediaSource.VideoSource)
                .GroupedVideoSources.Any(source => source is T));

            // Union returns a controller once, even when both queries find it.
            return ofType.Union(throughCombined).ToArray();
        }

        /// <summary>
        /// Only the server option counts as a server import; every other option returns false.
        /// </summary>
        public static bool IsFromServer(this LicenseImportOption importOption)
        {
            return 
                importOption == LicenseImportOption.Server;
        }

        public static IStreamingController[] GetMatchingWebcamControllers(this IList<ICamera> cameras, string webcamDevicePath)
        {
            return
                GetControllersWithVideoSourceOfType<WebcamVideoSource>(cameras)
                .Where(controller => controller.StreamingConfiguration.MediaSource.VideoSource.IsWebcamMatchedPath(webcamDevicePath)).ToArray();
        }

        public static IStreamingController[] GetMatchingScreenControllers(this IList<ICamera> cameras, string screenDeviceName)
        {
            // The screen name is normalised once here, and each source's GdiName is compared
            // against the normalised value.
            var screenName = screenDeviceName.TrimExtraSymbols();
            return GetControllersWithVideoSourceOfType<ScreenVideoSource>(cameras)
                .Where(controller => controller.StreamingConfiguration.MediaSource.VideoSource.IsScreenMatchedName(screenName))
                .ToArray();
        }

        public static IStreamingController[] GetMatchingAppWindowControllers(this IList<ICamera> cameras, IntPtr hwndFilter, string titleFilter, string processNameFilter, string classNameFilter)
        {
            return GetControllersWithVideoSourceOfType<AppWindowVideoSource>(cameras).Where(controller =>
            {
                    var videoSource = controller.StreamingConfiguration.MediaSource.VideoSource as AppWindowVideoSource;
                    var info = videoSource?.AppWindowInfo;
                    if (info == null)
                        return false;

                    // A non-zero handle decides the match on its own, and the title, process and
                    // class filters are then ignored.
                    if (hwndFilter != IntPtr.Zero)
                        return info.HWnd == hwndFilter;

                    // A blank filter is skipped; a non-blank one must equal the window's value.
                    if (!string.IsNullOrWhiteSpace(titleFilter) && !info.WindowTitle.IsEqual(titleFilter))
                        return false;

                    if (!string.IsNullOrWhiteSpace(processNameFilter) && !info.ProcessName.IsEqual(processNameFilter))
                        return false;

                    if (!string.IsNullOrWhiteSpace(classNameFilter) && !info.ClassName.IsEqual(classNameFilter))
                        return false;

                    // If there is no title filter, a process or class filter equal to "Scrap"
                    // rejects the window, even though it passed the checks above.
                    if (string.IsNullOrWhiteSpace(titleFilter) &&
                        (processNameFilter.IsEqual("Scrap") || classNameFilter.IsEqual("Scrap")))
                        return false;

                    return true;
            })
                .ToArray();
        }


        /// <summary>
        /// If isStarted is true, a controller is kept when any of its profiles is started; if
        /// false, it is kept when none is. A controller with no profiles lands in the false set,
        /// since All on an empty list is true and Any is false.
        /// </summary>
        public static IStreamingController[] Filter(this IEnumerable<IStreamingController> controllers, bool isStarted)
        {
            if (isStarted)
                return controllers
                    .Where(controller =>
                        controller.StreamingConfiguration.StreamingSessionConfiguration.Profiles.Any(profile => profile.IsStarted))
                    .ToArray();
            return controllers
                .Where(controller =>
                    controller.StreamingConfiguration.StreamingSessionConfiguration.Profiles.All(profile => !profile.IsStarted))
                .ToArray();
        }

        /// <summary>
        /// The casts depend on DeviceType agreeing with the runtime type. A mixer matches when any
        /// grouped source matches, recursing through nested mixers, and every other device type
        /// returns false.
        /// </summary>
        private static bool IsWebcamMatchedPath(this VideoSource videoSource, string devicePath)
        {
            var deviceType = videoSource.DeviceType;

            if (deviceType == VideoDeviceType.Webcam)
                return ((WebcamVideoSource)videoSource).DevicePath.IsDevicePathEquals(devicePath);

            if (deviceType != VideoDeviceType.VideoMixer)
                return false;

            var groupedSources = ((CombinedVideoSource)videoSource).GroupedVideoSources;
            return groupedSources.Any(groupedSource => groupedSource.IsWebcamMatchedPath(devicePath));
        }

        /// <summary>
        /// ScreenArea and Screen sources are both matched by GdiName. Mixers recurse as in the
        /// webcam test.
        /// </summary>
        internal static bool IsScreenMatchedName(this VideoSource videoSource, string screenName)
        {
            var deviceType = videoSource.DeviceType;

            if (deviceType == VideoDeviceType.ScreenArea)
                return ((ScreenAreaVideoSource)videoSource).GdiName.IsEqual(screenName);

            if (deviceType == VideoDeviceType.Screen)
                return ((ScreenVideoSource)videoSource).GdiName.IsEqual(screenName);

            if (deviceType != VideoDeviceType.VideoMixer)
                return false;

            var groupedSources = ((CombinedVideoSource)videoSource).GroupedVideoSources;
            return groupedSources.Any(groupedSource => groupedSource.IsScreenMatchedName(screenName));
        }

        /// <summary>
        /// A missing or whitespace-only resource returns the key itself, so the caller gets text
        /// that is never blank.
        /// </summary>
        public static string Translate(this ResourceManager resourceManager, string keyText)
        {
            var value = resourceManager.GetString(keyText);

            return string.IsNullOrWhiteSpace(value) ? keyText : value;
        }
    }
}
