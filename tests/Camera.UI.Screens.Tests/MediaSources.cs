using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using System;

namespace Camera.UI.Screens.Tests
{
    internal static class MediaSources
    {
        /// <summary>
        /// The streaming controller the program assigns to external (RTSP, HTTP...) sources.
        /// </summary>
        internal static readonly IStreamingControllerType External = (IStreamingControllerType)Activator.CreateInstance(
            typeof(MediaSource).Assembly.GetType("Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.External.ExternalSourceStreamingControllerType"), true);

        internal static readonly VideoModeEx Hd = MediaExtensions.CreateVideoMode(1280, 720, 25, EncodingType.H264);

        /// <summary>
        /// An RTSP source with the external-source controller's configuration and the named profiles.
        /// </summary>
        internal static MediaSource Rtsp(ICameraLaunchingSettings settings, params string[] profiles)
        {
            var source = new MediaSource("door")
            {
                VideoSource = new RtspVideoSource("door", "rtsp://127.0.0.1:8554/door", "user", "pw", Hd, true, true, 200)
            };
            source.StreamingConfiguration = External.CreateStreamingConfiguration(source, settings);
            for (var i = 0; i < profiles.Length; i++)
                source.StreamingConfiguration.StreamingSessionConfiguration.AddProfile(profiles[i], "t" + i);
            return source;
        }
    }
}
