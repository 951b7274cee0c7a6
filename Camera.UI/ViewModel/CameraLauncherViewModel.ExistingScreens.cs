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
        private sealed partial class fn
        {
            internal void AddIfScreensExist(Camera.Common.IStreamingController item)
            {
                Camera.Common.VideoDeviceType deviceType = item.StreamingConfiguration.MediaSource.VideoSource.DeviceType;

                // Single-screen sources are kept only when their display name is among the
                // existing screens.
                if (deviceType == Camera.Common.VideoDeviceType.Screen || deviceType == Camera.Common.VideoDeviceType.ScreenArea)
                {
                    string displayName = dnh.GetDisplayName((Camera.Common.ScreenVideoSource)item.StreamingConfiguration.MediaSource.VideoSource);
                    if (existingScreens.Contains(displayName))
                    {
                        // Controllers of any other device type are never added.
                        screenControllers.Add(item);
                    }
                }
                else if (deviceType == Camera.Common.VideoDeviceType.VideoMixer)
                {
                    Camera.Common.CombinedVideoSource combined = (Camera.Common.CombinedVideoSource)item.StreamingConfiguration.MediaSource.VideoSource;
                    // Projects each grouped source to a ScreenVideoSource and filters it with
                    // cached delegates; only sources passing that filter are checked below.
                    System.Collections.Generic.IEnumerable<Camera.Common.ScreenVideoSource> s = System.Linq.Enumerable.Where<Camera.Common.ScreenVideoSource>(System.Linq.Enumerable.Select<Camera.Common.VideoSource, Camera.Common.ScreenVideoSource>(combined.GroupedVideoSources, CameraLauncherViewModel.eo.dfu ?? (CameraLauncherViewModel.eo.dfu = new System.Func<Camera.Common.VideoSource, Camera.Common.ScreenVideoSource>(CameraLauncherViewModel.eo.dfb.dhf))), CameraLauncherViewModel.eo.dfv ?? (CameraLauncherViewModel.eo.dfv = new System.Func<Camera.Common.ScreenVideoSource, bool>(CameraLauncherViewModel.eo.dfb.dhg)));
                    System.Func<Camera.Common.ScreenVideoSource, string> v = dni;
                    if (v == null)
                    {
                        // Delegate is created once and cached in dni, so repeated calls reuse it.
                        dni = v = new System.Func<Camera.Common.ScreenVideoSource, string>(GetGroupedDisplayName);
                    }
                    System.Collections.Generic.List<string> w = System.Linq.Enumerable.ToList<string>(System.Linq.Enumerable.Select<Camera.Common.ScreenVideoSource, string>(s, v));
                    System.Func<string, bool> @as = dnj;
                    if (@as == null)
                    {
                        dnj = @as = new System.Func<string, bool>(IsExistingScreen);
                    }
                    // A combined source is kept only when every one of its screens exists; an
                    // empty screen list passes All, so the controller is kept.
                    if (System.Linq.Enumerable.All<string>(w, @as))
                    {
                        screenControllers.Add(item);
                    }
                }
            }

            internal string GetGroupedDisplayName(Camera.Common.ScreenVideoSource groupedItem) {

                return dnh.GetDisplayName(groupedItem);
            }

            internal bool IsExistingScreen(string screenName) {

                return existingScreens.Contains(screenName);
            }
        }
    }
}
