/*
 * The tests build media sources of several kinds and check which streaming controller types accept
 * or refuse each one, and that a configuration created from a source refers back to that source
 * and type. Later tests work on the session inside a configuration: its default profile, added
 * profiles, and the NVR lock that blocks changes. The last test also encodes a source with its
 * configuration, encoder settings and lock through DataContractSerializer and decodes it. Source
 * is the shared factory, and TestSources and TestLaunchingSettings supply the fixed sources and
 * settings.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.External;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Webcam;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Screen;
using Xunit;

namespace Camera.GstLiveStreamerAndEncoder.Tests
{
    public class StreamingConfigurationTests
    {
        /// <summary>
        /// Builds a new source on each call, so a refused source is never the same object as the
        /// supported one; any kind without a case, such as "webcam", falls through to the default
        /// webcam source with one 640x480 mode at 30 fps.
        /// </summary>
        private static IMediaSource Source(string kind)
        {
            // Only the image and mjpeg cases use this 1280x720 JPEG mode at 15 fps.
            var jpeg = MediaExtensions.CreateVideoMode(1280, 720, 15, EncodingType.Jpeg);
            switch (kind)
            {
                case "screen": return TestSources.Screen();
                case "rtsp": return TestSources.Rtsp();
                case "file": return new MediaSource("f") { VideoSource = new UrlVideoSource("f", "clip.mp4", VideoDeviceType.File, null, null, TestSources.Hd, null) };
                case "image": return new MediaSource("i") { VideoSource = new UrlVideoSource("i", "still.png", VideoDeviceType.Image, null, null, jpeg, null) };
                case "mjpeg": return new MediaSource("h") { VideoSource = new HttpVideoSource("h", "http://127.0.0.1/video", null, null, jpeg, true) };
                case "novideo": return new MediaSource("n") { VideoSource = new NoVideoVideoSource("n") };
                case "wall": return new MediaSource("w") { VideoSource = new CombinedVideoSource("w", CombinedVideoSourceType.Wall2X1, new VideoSource[0], TestSources.Hd, CombinedVideoSourceDivider.Transparent) };
                default:
                    var mode = new VideoModeWebcam(MediaExtensions.GetResolution(640, 480), 30, 0, 0, System.Guid.Empty, "MF");
                    var paths = new System.Collections.Generic.Dictionary<string, string> { { "KS", "ks-path" }, { "DSCleaned", "ds-path" } };
                    return new MediaSource("c") { VideoSource = new WebcamVideoSource("c", "c", "ds-path", paths, 0, mode, new[] { mode }) };
            }
        }

        /// <summary>
        /// Each row names a controller type, one kind it must accept and one kind it must refuse.
        /// </summary>
        [Theory]
        [InlineData(typeof(AutoScreenStreamingControllerType), "screen", "rtsp")]
        [InlineData(typeof(GdiScreenStreamingControllerType), "screen", "webcam")]
        [InlineData(typeof(ExternalSourceStreamingControllerType), "rtsp", "screen")]
        [InlineData(typeof(ExternalSourceStreamingControllerType), "file", "novideo")]
        [InlineData(typeof(ExternalSourceStreamingControllerType), "image", "webcam")]
        [InlineData(typeof(ExternalNativeH264ControllerType), "rtsp", "file")]
        [InlineData(typeof(ExternalNativeJpegControllerType), "mjpeg", "rtsp")]
        [InlineData(typeof(KernelWebcamStreamingControllerType), "webcam", "screen")]
        [InlineData(typeof(DshowWebcamStreamingControllerType), "webcam", "image")]
        [InlineData(typeof(CombinedVideoSourceControllerType), "wall", "screen")]
        [InlineData(typeof(StreamingControllers.MediaFoundation.MfUwpStreamingControllerType), "screen", "rtsp")]
        public void ControllerTypeTakesItsSourceAndRefusesAnother(System.Type typeClass, string supported, string refused)
        {
            // Activator.CreateInstance(Type) needs a public parameterless constructor, so each
            // listed type must have one.
            var type = (IStreamingControllerType)System.Activator.CreateInstance(typeClass);
            var source = Source(supported);

            Assert.True(type.IsMediaSourceSupported(source));
            Assert.False(type.IsMediaSourceSupported(Source(refused)));
            var configuration = type.CreateStreamingConfiguration(source, new TestLaunchingSettings());
            // Assert.Same checks reference identity: the configuration must hold the very source
            // object and type instance, not copies.
            Assert.Same(source, configuration.MediaSource);
            Assert.Same(type, configuration.ControllerType);
        }

        [Fact]
        public void EmbeddedH264WebcamWithAMicDefaultsToAacAt48kHz()
        {
            // A fixed subtype GUID and the DirectShow moniker key as the path key, with the same
            // key in the device paths below, are what this source is built from.
            var h264 = new VideoModeWebcam(MediaExtensions.GetResolution(1280, 720), 30, 0, 0, new System.Guid("8D2D71CB-243F-45E3-B2D8-5FD7967EC09B"), DsDeviceKeys.DS_DEVICE_MONIKER_STRING_KEY);
            var paths = new System.Collections.Generic.Dictionary<string, string> { { DsDeviceKeys.DS_DEVICE_MONIKER_STRING_KEY, "ds-path" } };
            var source = new MediaSource("c") { VideoSource = new WebcamVideoSource("c", "c", "ds-path", paths, 0, h264, new[] { h264 }), AudioSource = new MicAudioSource("mic", "mic", "mic-path", 0, 1) };
            var type = new StreamingControllers.MediaFoundation.MfEmbededH264StreamingControllerType();

            Assert.True(type.IsMediaSourceSupported(source));
            // Single() also fails unless the created session has exactly one profile.
            var audio = type.CreateStreamingConfiguration(source, new TestLaunchingSettings()).StreamingSessionConfiguration.Profiles.Single().AudioEncoderConfiguration;
            Assert.Equal(AudioEncodingType.AAC, audio.Encoding);
            Assert.Equal(48, audio.SampleRate);
        }

        [Fact]
        public void SessionAddsAndRemovesProfilesUnlessNvrLocked()
        {
            var configuration = (StreamingConfiguration)new ExternalSourceStreamingControllerType()
                .CreateStreamingConfiguration(TestSources.Rtsp(), new TestLaunchingSettings());
            var session = configuration.StreamingSessionConfiguration;
            // Expects the connection mode to equal TestSources.Hd.
            Assert.Equal(TestSources.Hd, configuration.SourceConnectionMode);

            var profile = session.AddProfile("main", "t1");
            // The session starts with one default profile, and the new profile is appended after
            // it; the token order is compared exactly.
            Assert.Equal(new[] { "door_Default Stream 1Camera_Preview", "t1" }, session.Profiles.Select(p => p.Token));

            // While LockNvrChanges is true, both AddProfile and RemoveProfile must throw
            // StreamingConfigurationException.
            configuration.LockNvrChanges = true;
            Assert.Throws<StreamingConfigurationException>(() => session.AddProfile("second", "t2"));
            Assert.Throws<StreamingConfigurationException>(() => session.RemoveProfile(profile.Token));

            configuration.LockNvrChanges = false;
            session.RemoveProfile("t1");
            // Only the default profile remains once t1 is removed.
            Assert.Single(session.Profiles);
        }

        [Fact]
        public void MediaSourceWithProfilesSurvivesDataContractRoundTrip()
        {
            var source = TestSources.Rtsp();
            var configuration = (StreamingConfiguration)new ExternalSourceStreamingControllerType()
                .CreateStreamingConfiguration(source, new TestLaunchingSettings());
            var audio = new EncoderConfigurationForAudio("a", "a1", AudioEncodingType.AAC, 64, 48, 60);
            var video = new EncoderConfigurationForVideo("v", "v1", EncodingType.H264, 60, 2048, 1, 25, 50,
                EncodingQuality.Level5, MediaExtensions.GetResolution(640, 360));
            // Replaces the default session with one holding these two encoder configurations and
            // no profiles, so after t1 is added Single() at the read-back finds exactly one
            // profile.
            configuration.SetStreamingSessionConfiguration(new StreamingSessionConfiguration(new IEncoderConfigurationForVideo[] { video }, new[] { audio }, new IMediaProfile[0]));
            configuration.StreamingSessionConfiguration.AddProfile("main", "t1");
            configuration.StreamingSessionConfiguration.AssignVideoEncoderConfiguration("t1", "v1");
            configuration.StreamingSessionConfiguration.AssignAudioEncoderConfiguration("t1", "a1");
            // The lock is set before encoding so that the last assertion can check it is still set
            // after decoding.
            configuration.LockNvrChanges = true;
            source.StreamingConfiguration = configuration;

            // The known types are every class of the MediaSource assembly that carries
            // DataContractAttribute directly, plus RtspVideoSource and UrlAudio listed by hand;
            // the serializer cannot decode a runtime type that is missing from this list.
            var knownTypes = typeof(MediaSource).Assembly.GetTypes().Where(t => t.IsClass && t.IsDefined(typeof(DataContractAttribute), false))
                .Concat(new[] { typeof(RtspVideoSource), typeof(UrlAudio) }).ToArray();
            var serializer = new DataContractSerializer(typeof(IMediaSource), knownTypes);
            IMediaSource copy;
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, source);
                // The stream is rewound so that reading starts at the first written byte.
                stream.Position = 0;
                copy = (IMediaSource)serializer.ReadObject(stream);
            }

            var copiedConfiguration = (StreamingConfiguration)copy.StreamingConfiguration;
            var copiedProfile = copiedConfiguration.StreamingSessionConfiguration.Profiles.Single();
            Assert.Equal("rtsp://127.0.0.1:8554/door", ((RtspVideoSource)copy.VideoSource).Url);
            // The controller type must come back as its concrete class, not only as the interface.
            Assert.IsType<ExternalSourceStreamingControllerType>(copiedConfiguration.ControllerType);
            Assert.Equal("t1", copiedProfile.Token);
            Assert.Equal(AudioEncodingType.AAC, copiedProfile.AudioEncoderConfiguration.Encoding);
            Assert.Equal(EncodingQuality.Level5, copiedProfile.VideoEncoderConfiguration.Quality);
            // Adding a profile to the copy still throws, so the decoded configuration keeps
            // LockNvrChanges set.
            Assert.Throws<StreamingConfigurationException>(() => copiedConfiguration.StreamingSessionConfiguration.AddProfile("second", "t2"));
        }
    }
}
