/*
 * Picks out streaming controllers whose captured screens are all currently present and adds them
 * to screenControllers. Screen and screen-area sources qualify when their display name is in
 * existingScreens. Video-mixer sources qualify only when every grouped screen source's name is
 * found there. Any other device type is ignored. The delegates used by the LINQ calls are cached
 * in fields, so repeated calls reuse them.
 */
using Autofac;
using Camera.Common;
using log4net;
using Shared;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;

namespace Camera.UI.ViewModel
{
    partial class CameraLauncherViewModel : ViewModelBase
    {
        private sealed partial class ExistingScreensFilter
        {
            internal void AddIfScreensExist(Camera.Common.IStreamingController item)
            {
                Camera.Common.VideoDeviceType deviceType = item.StreamingConfiguration.MediaSource.VideoSource.DeviceType;

                if (deviceType == Camera.Common.VideoDeviceType.Screen || deviceType == Camera.Common.VideoDeviceType.ScreenArea)
                {
                    // The cast assumes a Screen or ScreenArea device type always carries a
                    // ScreenVideoSource; any other source type throws InvalidCastException.
                    string displayName = displayNames.GetDisplayName((Camera.Common.ScreenVideoSource)item.StreamingConfiguration.MediaSource.VideoSource);
                    // Matching is by display name string, so a controller is kept only if
                    // displayNames maps its source to a name existingScreens already contains.
                    if (existingScreens.Contains(displayName))
                    {
                        screenControllers.Add(item);
                    }
                }
                else if (deviceType == Camera.Common.VideoDeviceType.VideoMixer)
                {
                    Camera.Common.CombinedVideoSource combined = (Camera.Common.CombinedVideoSource)item.StreamingConfiguration.MediaSource.VideoSource;
                    // Each grouped source is mapped through AsScreenSource, then filtered by
                    // IsScreenSource. Both delegates are built on first use and stored in static
                    // fields. The query stays lazy until ToList below runs it.
                    System.Collections.Generic.IEnumerable<Camera.Common.ScreenVideoSource> screenSources = System.Linq.Enumerable.Where<Camera.Common.ScreenVideoSource>(System.Linq.Enumerable.Select<Camera.Common.VideoSource, Camera.Common.ScreenVideoSource>(combined.GroupedVideoSources, CameraLauncherViewModel.ScreenSourceDelegates.asScreenSource ?? (CameraLauncherViewModel.ScreenSourceDelegates.asScreenSource = new System.Func<Camera.Common.VideoSource, Camera.Common.ScreenVideoSource>(CameraLauncherViewModel.ScreenSourceDelegates.Instance.AsScreenSource))), CameraLauncherViewModel.ScreenSourceDelegates.isScreenSource ?? (CameraLauncherViewModel.ScreenSourceDelegates.isScreenSource = new System.Func<Camera.Common.ScreenVideoSource, bool>(CameraLauncherViewModel.ScreenSourceDelegates.Instance.IsScreenSource)));
                    System.Func<Camera.Common.ScreenVideoSource, string> displayNameSelector = groupedDisplayNameSelector;
                    if (displayNameSelector == null)
                    {
                        // Delegate is created once and cached in groupedDisplayNameSelector, so repeated calls reuse it.
                        groupedDisplayNameSelector = displayNameSelector = new System.Func<Camera.Common.ScreenVideoSource, string>(GetGroupedDisplayName);
                    }
                    // ToList runs the query once, so every grouped source is resolved to a name
                    // before any presence check.
                    System.Collections.Generic.List<string> groupedDisplayNames = System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.Select<Camera.Common.ScreenVideoSource, string>(screenSources, displayNameSelector));
                    System.Func<string, bool> screenPredicate = existingScreenPredicate;
                    if (screenPredicate == null)
                    {
                        existingScreenPredicate = screenPredicate = new System.Func<string, bool>(IsExistingScreen);
                    }
                    // All is true for an empty list, so a mixer with zero grouped screen sources
                    // is still added. With names such as A and B, both must be present; one
                    // missing rejects the controller.
                    if (System.Linq.Enumerable.All<string>(groupedDisplayNames, screenPredicate))
                    {
                        screenControllers.Add(item);
                    }
                }
            }

            /// <summary>
            /// Used as the cached selector that turns each grouped screen source into its display
            /// name.
            /// </summary>
            internal string GetGroupedDisplayName(Camera.Common.ScreenVideoSource groupedItem) {

                return displayNames.GetDisplayName(groupedItem);
            }

            /// <summary>
            /// Used as the cached predicate that All applies to every grouped display name.
            /// </summary>
            internal bool IsExistingScreen(string screenName) {

                return existingScreens.Contains(screenName);
            }
        }
    }
}
