/*
 * Chooses a streaming controller type for a media source from a list of compatible ones. It
 * prefers the GstMFVideoSrc webcam controller type when the video device type is Other or the
 * video source's name contains "GST". Otherwise, or when the list holds no such controller, it
 * returns the list's first entry.
 */
using Camera.Common;
using System.Collections.Generic;
using System.Linq;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Webcam;

namespace Camera.GstLiveStreamerAndEncoder
{
  internal class StreamingControllerSelector : IStreamingControllerSelector
  {
    public IStreamingControllerType GetDefaultControllerType(
      IMediaSource mediaSource,
      IList<IStreamingControllerType> compatibleControllers)
    {
      if (mediaSource != null)
      {
        VideoSource videoSource = mediaSource.VideoSource;
        // With no video source this stays null, and GetValueOrDefault then compares the enum's
        // zero value against Other.
        VideoDeviceType? deviceType = videoSource != null ? new VideoDeviceType?(videoSource.DeviceType) : new VideoDeviceType?();
        if (deviceType.GetValueOrDefault() == VideoDeviceType.Other)
        {
          IStreamingControllerType webcamController = compatibleControllers.FirstOrDefault<IStreamingControllerType>(controller => controller is GstMFVideoSrcWebcamStreamingControllerType);
          if (webcamController != null)
            return webcamController;
        }
        else
        {
          string name = mediaSource.VideoSource?.Name;
          // A null name yields a null index, so the HasValue check below skips the preference; for
          // "MyGstCam" the case-insensitive search returns 2.
          int? gstIndex = name != null ? name.IndexOf("GST", System.StringComparison.OrdinalIgnoreCase)  : new int?();
          if (gstIndex.GetValueOrDefault() >= 0 & gstIndex.HasValue)
          {
            IStreamingControllerType webcamController = compatibleControllers.FirstOrDefault<IStreamingControllerType>(controller => controller is GstMFVideoSrcWebcamStreamingControllerType);
            if (webcamController != null)
              return webcamController;
          }
        }
      }
      // Fallback for a null source or no preferred match; an empty list gives null.
      return compatibleControllers.FirstOrDefault<IStreamingControllerType>();
    }
  }
}
