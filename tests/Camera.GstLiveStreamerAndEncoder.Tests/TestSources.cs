/*
 * Shared fixtures for the streamer tests. TestLaunchingSettings answers every launch setting with
 * a fixed value, almost all of them off. TestSources builds the RTSP and screen media sources the
 * tests use, and builds them fresh on each call.
 */
using Camera.Common;

namespace Camera.GstLiveStreamerAndEncoder.Tests
{
    internal sealed class TestLaunchingSettings : ICameraLaunchingSettings
    {
        public string CameraName => "cam";
        public CameraInstanceMode CameraInstanceMode => default(CameraInstanceMode);
        public bool LimitOnvifTokenLength => false;
        public bool AllowUsersChangeInOnvif => false;
        public bool IsCompatibilityMode => false;
        public bool IsBuggyVmsTricks => false;
        public bool AllowMfSoftwareEncoder => false;
        public bool DisableUwpCaptureBorders => false;
        public bool UseOpenh264enc => false;
        public RtpAggregationMode RtpAggregationMode => RtpAggregationMode.None;
        public VideoTimestampStrategy VideoTimestampStrategy => VideoTimestampStrategy.StampWhenArrive;
    }

    internal static class TestSources
    {
        /// <summary>
        /// One shared 1280x720 25 fps H264 mode. Tests compare configurations against this same
        /// instance's value.
        /// </summary>
        internal static readonly VideoModeEx Hd = MediaExtensions.CreateVideoMode(1280, 720, 25, EncodingType.H264);

        internal static MediaSource Rtsp()
        {
            // The media source and its RTSP video are both named door, and door appears in the
            // default profile token the session test expects.
            return new MediaSource("door")
            {
                VideoSource = new RtspVideoSource("door", "rtsp://127.0.0.1:8554/door", "user", "pw", Hd, true, true, 200),
            };
        }

        internal static MediaSource Screen()
        {
            // The screen mode has a null encoding type and is both the current mode and the only
            // listed mode.
            var mode = MediaExtensions.CreateVideoMode(1920, 1080, 15, null);
            return new MediaSource("screen") { VideoSource = new ScreenVideoSource("DISPLAY1", 0, "display-path", mode, new[] { mode }) };
        }
    }
}
