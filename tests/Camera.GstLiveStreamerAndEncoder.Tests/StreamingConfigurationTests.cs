using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder.MediaConfiguration;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.External;
using Camera.GstLiveStreamerAndEncoder.StreamingControllers.GStreamer.Screen;
using Xunit;

namespace Camera.GstLiveStreamerAndEncoder.Tests
{
    public class StreamingConfigurationTests
    {
        [Fact]
        public void ControllerTypesTakeTheirSourcesAndRefuseOthers()
        {
            var rtsp = TestSources.Rtsp();
            var screen = TestSources.Screen();
            var external = new ExternalSourceStreamingControllerType();
            var gdi = new GdiScreenStreamingControllerType();

            Assert.True(external.IsMediaSourceSupported(rtsp));
            Assert.False(external.IsMediaSourceSupported(screen));
            Assert.True(gdi.IsMediaSourceSupported(screen));
            Assert.False(gdi.IsMediaSourceSupported(rtsp));

            var configuration = external.CreateStreamingConfiguration(rtsp, new TestLaunchingSettings());
            Assert.Same(rtsp, configuration.MediaSource);
            Assert.Equal(TestSources.Hd, configuration.SourceConnectionMode);
        }

        [Fact]
        public void SessionAddsAndRemovesProfilesUnlessNvrLocked()
        {
            var configuration = (StreamingConfiguration)new ExternalSourceStreamingControllerType()
                .CreateStreamingConfiguration(TestSources.Rtsp(), new TestLaunchingSettings());
            var session = configuration.StreamingSessionConfiguration;

            var profile = session.AddProfile("main", "t1");
            Assert.Equal(new[] { "t1" }, session.Profiles.Select(p => p.Token));

            configuration.LockNvrChanges = true;
            Assert.Throws<StreamingConfigurationException>(() => session.AddProfile("second", "t2"));
            Assert.Throws<StreamingConfigurationException>(() => session.RemoveProfile(profile.Token));

            configuration.LockNvrChanges = false;
            session.RemoveProfile("t1");
            Assert.Empty(session.Profiles);
        }

        [Fact]
        public void MediaSourceWithProfilesSurvivesDataContractRoundTrip()
        {
            var source = TestSources.Rtsp();
            var configuration = (StreamingConfiguration)new ExternalSourceStreamingControllerType()
                .CreateStreamingConfiguration(source, new TestLaunchingSettings());
            var audio = new EncoderConfigurationForAudio("a", "a1", AudioEncodingType.AAC, 64, 48, 60);
            configuration.SetStreamingSessionConfiguration(new StreamingSessionConfiguration(new IEncoderConfigurationForVideo[0], new[] { audio }, new IMediaProfile[0]));
            configuration.StreamingSessionConfiguration.AddProfile("main", "t1");
            configuration.StreamingSessionConfiguration.AssignAudioEncoderConfiguration("t1", "a1");
            configuration.LockNvrChanges = true;
            source.StreamingConfiguration = configuration;

            var knownTypes = typeof(MediaSource).Assembly.GetTypes().Where(t => t.IsClass && t.IsDefined(typeof(DataContractAttribute), false))
                .Concat(new[] { typeof(RtspVideoSource), typeof(UrlAudio) }).ToArray();
            var serializer = new DataContractSerializer(typeof(IMediaSource), knownTypes);
            IMediaSource copy;
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, source);
                stream.Position = 0;
                copy = (IMediaSource)serializer.ReadObject(stream);
            }

            var copiedConfiguration = (StreamingConfiguration)copy.StreamingConfiguration;
            var copiedProfile = copiedConfiguration.StreamingSessionConfiguration.Profiles.Single();
            Assert.Equal("rtsp://127.0.0.1:8554/door", ((RtspVideoSource)copy.VideoSource).Url);
            Assert.IsType<ExternalSourceStreamingControllerType>(copiedConfiguration.ControllerType);
            Assert.Equal("t1", copiedProfile.Token);
            Assert.Equal(AudioEncodingType.AAC, copiedProfile.AudioEncoderConfiguration.Encoding);
            Assert.Throws<StreamingConfigurationException>(() => copiedConfiguration.StreamingSessionConfiguration.AddProfile("second", "t2"));
        }
    }
}
