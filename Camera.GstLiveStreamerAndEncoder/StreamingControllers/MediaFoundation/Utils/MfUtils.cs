/*
 * Converts a media source and media profile into the StreamSetupParams settings used by the Media
 * Foundation streaming path. The video settings are filled only when the profile has both a video
 * source and a video encoder. These cover encoder numbers, overlay, crop, resize, rotation or
 * flip, and the data for each source kind (screen, screen area, webcam, application window). The
 * audio settings are filled only when the profile has both an audio source and an audio encoder.
 * The audio pipeline text is taken from GPipelineUtils. Any field left unset keeps the default of
 * a new StreamSetupParams.
 */
using System;
using System.Linq;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Utils;

namespace Camera.GstLiveStreamerAndEncoder.StreamingControllers.MediaFoundation.Utils
{
    internal static class MfUtils
    {
        /// <summary>
        /// Throws InvalidOperationException when a webcam source lacks a webcam video mode, or an
        /// application window source lacks a window handle or a connection mode.
        /// </summary>
        public static StreamSetupParams CreateMfStreamingParams
            (this IMediaSource mediaSource, IMediaProfile mediaProfile, ICameraLaunchingSettings launchingSettings, bool isTrial)
        {
            var streamSetupParams = new StreamSetupParams();

            if (mediaProfile.HasVideoSource && mediaProfile.HasVideoEncoder)
            {
                streamSetupParams.DeviceType = mediaSource.VideoSource.DeviceType;
                streamSetupParams.RtpAggregateMode = (int)launchingSettings.RtpAggregationMode;
                streamSetupParams.VideoTimestampStrategy = launchingSettings.VideoTimestampStrategy;

                ScreenVideoSource videoSource = null;

                // Screen sources pass a monitor number parsed from their GDI name, or a negative
                // fallback.
                if ((videoSource = mediaSource.VideoSource as ScreenVideoSource) != null)
                    streamSetupParams.MonitorNum = GetMfMonitorNum(videoSource);

                streamSetupParams.AllowMfSoftwareEncoder = launchingSettings.AllowMfSoftwareEncoder;
                streamSetupParams.BitrateKb = mediaProfile.VideoEncoderConfiguration.Bitrate;
                streamSetupParams.Framerate = mediaProfile.VideoEncoderConfiguration.Fps;
                streamSetupParams.GOPSize = mediaProfile.VideoEncoderConfiguration.GovLength;
                streamSetupParams.EncodingInterval = mediaProfile.VideoEncoderConfiguration.EncodingInterval;

                streamSetupParams.Encoder = (int) mediaProfile.VideoEncoderConfiguration.Encoding;

                // Overlay settings are copied only when an overlay exists and is enabled. The text
                // part is also skipped unless custom text is enabled and not blank.
                if (mediaSource.VideoOverlay != null && mediaSource.VideoOverlay.IsEnabled)
                {
                    streamSetupParams.OverlayColorCodeArgb = mediaSource.VideoOverlay.OverlayColor.ToColorCodeArgb();
                    streamSetupParams.IsMouse = mediaSource.VideoOverlay.IsCursor;
                    streamSetupParams.IsTimestamp = mediaSource.VideoOverlay.IsTimestamp;

                    if (mediaSource.VideoOverlay.IsCustomText && !string.IsNullOrWhiteSpace(mediaSource.VideoOverlay.CustomText))
                    {
                        streamSetupParams.IsOverlayText = true;
                        streamSetupParams.OverlayText = mediaSource.VideoOverlay.CustomText;
                    }
                }

                streamSetupParams.IsTrial = isTrial;

                // The crop origin comes from the screen-area source and its size from the
                // connection mode. For example, an area at 100,50 with a 1280x720 mode crops
                // 1280x720 from 100,50.
                var screenAreaVideoSource = mediaSource.VideoSource as ScreenAreaVideoSource;
                if (screenAreaVideoSource != null)
                {
                    streamSetupParams.IsCrop = true;
                    streamSetupParams.CropX = screenAreaVideoSource.XCoord;
                    streamSetupParams.CropY = screenAreaVideoSource.YCoord;
                    streamSetupParams.CropWidth =
                        mediaSource.StreamingConfiguration.SourceConnectionMode.Resolution.Width;
                    streamSetupParams.CropHeight =
                        mediaSource.StreamingConfiguration.SourceConnectionMode.Resolution.Height;
                }

                // The source resolution is compared after RotateIfNeeded for the chosen rotation.
                // For example, a 1920x1080 source with a 1280x720 encoder resolution gives
                // IsResize with 1280x720.
                if (mediaProfile.VideoEncoderConfiguration.Resolution !=
                    mediaSource.StreamingConfiguration.SourceConnectionMode.Resolution.RotateIfNeeded(mediaSource.Rotation))
                {
                    streamSetupParams.IsResize = true;
                    streamSetupParams.ResizeWidth = mediaProfile.VideoEncoderConfiguration.Resolution.Width;
                    streamSetupParams.ResizeHeight = mediaProfile.VideoEncoderConfiguration.Resolution.Height;
                }

                switch (mediaSource.Rotation)
                {
                    // Auto rotates only portrait sources. For a landscape source IsRotation and
                    // IsFlip are left as they were.
                    case VideoRotation.Auto:
                        if (mediaSource.VideoSource.Orientation == VideoSourceOrientation.Portrait)
                        {
                            streamSetupParams.IsRotation = true;
                            streamSetupParams.RotationAngle = 90;
                        }
                        break;
                    case VideoRotation.R90:
                        streamSetupParams.IsRotation = true;
                        streamSetupParams.RotationAngle = 90;
                        break;
                    case VideoRotation.L90:
                        streamSetupParams.IsRotation = true;
                        streamSetupParams.RotationAngle = 270;
                        break;
                    // FlipV shares the 180-degree rotation with RL180 and additionally sets
                    // IsFlip.
                    case VideoRotation.RL180:
                    case VideoRotation.FlipV:
                        streamSetupParams.IsRotation = true;
                        streamSetupParams.RotationAngle = 180;

                        streamSetupParams.IsFlip = mediaSource.Rotation == VideoRotation.FlipV;
                        break;
                    // FlipH flips without any rotation.
                    case VideoRotation.FlipH:
                        streamSetupParams.IsRotation = false;
                        streamSetupParams.IsFlip = true;
                        break;
                    case VideoRotation.None:
                    default:
                        streamSetupParams.IsRotation = false;
                        streamSetupParams.IsFlip = false;
                        break;
                }

                WebcamVideoSource webcamSource = null;

                if ((webcamSource = mediaSource.VideoSource as WebcamVideoSource) != null)
                {
                    VideoModeWebcam modeWebcam = null;

                    // A webcam source must come with a VideoModeWebcam, because the media type,
                    // pin and pin index are read from it.
                    if ((modeWebcam = mediaSource.StreamingConfiguration.SourceConnectionMode as VideoModeWebcam)
                        == null)
                        throw new InvalidOperationException("Webcam source requires a webcam video mode");

                    streamSetupParams.IsWebcamUseEncoder = true;
                    streamSetupParams.WebCamMediaType = modeWebcam.MediaType;
                    // The device path is the entry stored under the "directshow" key of the
                    // source's additional paths.
                    streamSetupParams.WebcamDevicePath = webcamSource.AdditionalDevicePaths["directshow"];
                    streamSetupParams.WebcamPin = modeWebcam.Pin;
                    streamSetupParams.WebcamPinIndex = modeWebcam.Index;
                }

                AppWindowVideoSource appWindowVideoSource = null;

                if ((appWindowVideoSource = mediaSource.VideoSource as AppWindowVideoSource) != null)
                {
                    // A null window info or a zero handle is rejected before any window field is
                    // set.
                    if (appWindowVideoSource.AppWindowInfo == null || appWindowVideoSource.AppWindowInfo.HWnd == IntPtr.Zero)
                        throw new InvalidOperationException("Application window handle is not available");

                    VideoModeEx windowMode = null;

                    if ((windowMode = mediaSource.StreamingConfiguration.SourceConnectionMode) == null)
                        throw new InvalidOperationException("Source connection mode is not set");

                    streamSetupParams.HwndWindow = appWindowVideoSource.AppWindowInfo.HWnd;
                    streamSetupParams.HwndWindowWidth = windowMode.Resolution.Width;
                    streamSetupParams.HwndWindowHeight = windowMode.Resolution.Height;
                }
            }
            if (mediaProfile.HasAudioSource && mediaProfile.HasAudioEncoder)
            {
                streamSetupParams.IsAudio = true;

                streamSetupParams.AudioPipeline = GPipelineUtils.BuildAudioPipelineString(mediaSource, mediaProfile, launchingSettings);

                // With audio present, a non-webcam frame rate above 50 is capped. For example, a
                // 60 fps screen capture is set to 50, while a 60 fps webcam keeps 60.
                if (streamSetupParams.Framerate > 50 && !(mediaSource.VideoSource is WebcamVideoSource))
                    streamSetupParams.Framerate = 50;
            }

            // Set whichever streams are present.
            streamSetupParams.UseOpenh264 = launchingSettings.UseOpenh264enc;

            return streamSetupParams;
        }

        /// <summary>
        /// GDI display names, trimmed as the screen sources keep them, look like this prefix
        /// followed by the monitor number.
        /// </summary>
        private const string monitorPrefix = "DISPLAY";

        /// <summary>
        /// Consumes a monitor number stored in GDI name string for the monitor.
        /// Falls back to a negative value derived from the source number.
        /// </summary>
        private static int GetMfMonitorNum(ScreenVideoSource videoSource)
        {
            // The GDI name must be non-null, since Take and Skip enumerate it.
            var gdiName = videoSource.GdiName;

            // The loop body runs once, because each path ends in return or break.
            while (true)
            {
                // Compares only the first monitorPrefix.Length characters of the name with the
                // prefix.
                if (string.Concat(gdiName.Take(monitorPrefix.Length)).IsEqual(monitorPrefix))
                {
                    int result;

                    // Parses whatever follows the prefix. For example, "DISPLAY2" gives 2, while
                    // "DISPLAY" alone or "DISPLAYX" fails and falls back.
                    if (
                        Int32.TryParse(
                            new string(gdiName.Skip(monitorPrefix.Length).ToArray()),
                            out result))
                        return result;

                    break;
                }
                break;
            }

            // For example, SourceNumber 0 gives -1 and SourceNumber 3 gives -4, so a non-negative
            // source number always yields a negative result.
            return -(videoSource.SourceNumber + 1);
        }
    }
}
