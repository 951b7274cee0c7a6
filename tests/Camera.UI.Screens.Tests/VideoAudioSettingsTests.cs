using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Camera.Common;
using Camera.GstLiveStreamerAndEncoder;
using Camera.UI.ViewModel;
using Moq;
using Xunit;

namespace Camera.UI.Screens.Tests
{
    public class VideoAudioSettingsTests
    {
        [Fact]
        public void SettingsAreWrittenToTheSourceOnApplyAndKeptThroughASave()
        {
            var settings = new Mock<ICameraSettings>().Object;
            var source = MediaSources.Rtsp(settings, "main");
            var streamer = new Mock<ILiveStreamer>();
            streamer.SetupGet(item => item.AssignableControllerTypes).Returns(new[] { MediaSources.External });
            var combiner = new Mock<IMediaSourcesCombiner>();
            combiner.SetupGet(item => item.MediaSources).Returns(new List<IMediaSource> { source });
            var page = ScreenContainer.Create(settings, streamer.Object, combiner.Object).Resolve<VideoAudioSettingsViewModel>();

            page.SelectedMediaSource = (MediaSource)page.MediaSources.Single();
            page.IsEnabled = false;
            page.Rotation = VideoRotation.R90;
            page.Controller.VideoMode = MediaExtensions.CreateVideoMode(640, 360, 15, EncodingType.H264);
            page.Overlay.VideoOverlay.IsEnabled = true;
            page.Overlay.VideoOverlay.CustomText = "door";
            page.Motion.MotionEvent.IsEnabled = true;
            page.Motion.MotionEvent.IsMouseClickEvent = true;
            Assert.Same(MediaSources.External, page.Controller.ControllerType);
            Assert.True(source.IsEnabled);
            Assert.NotEqual("door", source.VideoOverlay?.CustomText);

            page.Apply();
            var saved = SaveAndLoad(source);

            Assert.False(saved.IsEnabled);
            Assert.Equal(VideoRotation.R90, saved.Rotation);
            Assert.Equal(640, saved.StreamingConfiguration.SourceConnectionMode.Resolution.Width);
            Assert.Equal("main", saved.StreamingConfiguration.StreamingSessionConfiguration.Profiles.Single().Name);
            Assert.True(saved.VideoOverlay.IsEnabled);
            Assert.Equal("door", saved.VideoOverlay.CustomText);
            Assert.True(saved.MotionEvent.IsEnabled);
            Assert.True(saved.MotionEvent.IsMouseClickEvent);
        }

        /// <summary>
        /// The data-contract form the program saves media sources in.
        /// </summary>
        private static IMediaSource SaveAndLoad(IMediaSource source)
        {
            var knownTypes = typeof(MediaSource).Assembly.GetTypes().Where(type => type.IsClass && type.IsDefined(typeof(DataContractAttribute), false))
                .Concat(new[] { typeof(RtspVideoSource) }).ToArray();
            var serializer = new DataContractSerializer(typeof(IMediaSource), knownTypes);
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, source);
                stream.Position = 0;
                return (IMediaSource)serializer.ReadObject(stream);
            }
        }
    }
}
