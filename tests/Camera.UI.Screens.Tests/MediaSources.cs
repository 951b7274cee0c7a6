/*
 * Shared fixtures for the screen tests. `External` is the streaming-controller type that the
 * assembly holding `MediaSource` gives to external sources. Its type is found by full name, and an
 * instance is made through a non-public constructor. `Rtsp` builds an RTSP media source and has
 * `External` create its streaming configuration for the given settings. It then installs a mocked
 * session with one H.264 encoder and adds the requested profiles. One static `External` instance
 * is shared, so tests can compare controller types by reference.
 */
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using System;
using Moq;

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
        /// An RTSP source with the external-source controller's configuration, one H.264 encoder
        /// (25 fps, 2048 kbit/s) and the named profiles.
        /// </summary>
        internal static MediaSource Rtsp(ICameraLaunchingSettings settings, params string[] profiles)
        {
            // The mocked encoder's values: token v1, 1280x720, 25 fps, 2048 kbit/s, interval 1,
            // GOV length 50, quality level 5, RTP timeout 60. Tests read these back as the
            // starting values.
            var encoder = new Mock<IEncoderConfigurationForVideo>();
            encoder.SetupGet(item => item.Token).Returns("v1");
            encoder.SetupGet(item => item.Encoding).Returns(EncodingType.H264);
            encoder.SetupGet(item => item.Resolution).Returns(1280.GetResolution(720));
            encoder.SetupGet(item => item.Fps).Returns(25);
            encoder.SetupGet(item => item.Bitrate).Returns(2048);
            encoder.SetupGet(item => item.EncodingInterval).Returns(1);
            encoder.SetupGet(item => item.GovLength).Returns(50);
            encoder.SetupGet(item => item.Quality).Returns(EncodingQuality.Level5);
            encoder.SetupGet(item => item.RtpTimeout).Returns(60);
            var session = new Mock<IStreamingSessionConfiguration>();
            session.SetupGet(item => item.VideoEncoderConfigurations).Returns(new[] { encoder.Object });
            session.SetupGet(item => item.AudioEncoderConfigurations).Returns(new IEncoderConfigurationForAudio[0]);
            // The mock lists no profiles; the named ones are added afterwards through the
            // configuration's session.
            session.SetupGet(item => item.Profiles).Returns(new IMediaProfile[0]);

            var source = new MediaSource("door")
            {
                VideoSource = new RtspVideoSource("door", "rtsp://127.0.0.1:8554/door", "user", "pw", Hd, true, true, 200)
            };
            // The configuration is made for this source, so the source must exist first; the
            // mocked session is installed only after that.
            source.StreamingConfiguration = External.CreateStreamingConfiguration(source, settings);
            source.StreamingConfiguration.SetStreamingSessionConfiguration(session.Object);
            // Each profile gets token "t" plus its index: profiles ("main", "second") get tokens
            // t0 and t1.
            for (var i = 0; i < profiles.Length; i++)
                source.StreamingConfiguration.StreamingSessionConfiguration.AddProfile(profiles[i], "t" + i);
            return source;
        }
    }
}
